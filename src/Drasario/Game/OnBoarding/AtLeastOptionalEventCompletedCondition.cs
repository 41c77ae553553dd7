/*
 * Returns true as soon as any optional event in any chapter of any book in the story catalog
 * reports as completed. It walks books, then chapters, then their optional events, and reads
 * completion per event id through GCU3StoryProgressionHelper, holding no state of its own.
 */
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;

namespace Drasario.Game.OnBoarding
{
    /// <summary>
    /// Condition for at least one Optional Event has been completed
    /// </summary>
    [MenuPath("Story/At least optional Event completed")]
    public class AtLeastOptionalEventCompletedCondition : ICondition
    {
        public override bool Evaluate()
        {
            var storyCatalog = DatabaseManager.Instance.GetCatalog< StoryCatalog >();
            
            foreach (var bookDescription in storyCatalog.Data.Descriptions)
            {
                foreach (var chapterDescription in bookDescription.Chapters)
                {
                    foreach (var optEventDesc in chapterDescription.OptionalEvents)
                    {
                        // Null entries in the optional event list are skipped instead of being
                        // dereferenced.
                        if (optEventDesc == null)
                        {
                            continue;
                        }
                        // When the helper cannot resolve an event's completion, that event counts
                        // as not completed and the search goes on.
                        if (GCU3StoryProgressionHelper.TryIsEventCompleted(optEventDesc.UniqueId, out bool isCompleted))
                        {
                            if (isCompleted)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            // Reached when no optional event is known to be completed, including when the catalog
            // has no books.
            return false;
        }
    }
}
