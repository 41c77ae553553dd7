/*
 * Holds when the chapter chosen in data through the serialized id is completed, according to
 * GCU3StoryProgressionHelper.
 */
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    /// <summary>
    /// Condition for a Story Chapter being Completed
    /// </summary>
    [MenuPath("Story/Chapter completed")]
    public class ChapterCompletedCondition : ICondition
    {
        /// <summary>
        /// Stays UniqueId.Invalid until set in data; the linker attribute ties the id to
        /// ChapterDescription entries.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(ChapterDescription))]
        private UniqueId _chapterUniqueId = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            // A failed lookup yields false instead of relying on the out value.
            if (!GCU3StoryProgressionHelper.TryIsChapterCompleted(_chapterUniqueId, out bool isCompleted))
            {
                return false;
            }

            return isCompleted;
        }
    }
}
