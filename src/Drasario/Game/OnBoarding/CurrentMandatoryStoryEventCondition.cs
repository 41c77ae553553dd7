/*
 * Checks whether the configured event is the current main event of the book that contains it. The
 * event's parent book is looked up first, then that book's current events are fetched, and the
 * main event's id is compared with the configured id.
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
    /// Condition for a Story Mandatory event being current
    /// </summary>
    [MenuPath("Story/Current Mandatory Event")]
    public class CurrentMandatoryStoryEventCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
        private UniqueId _eventUid = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            GCU3StoryProgressionHelper.GetEventAndParentsDescription(_eventUid, out BookDescription bookOfEvent, out ChapterDescription chapter, out _);
            // Without a parent book there is no current event to compare against, so the condition
            // fails.
            if (bookOfEvent == null)
            {
                return false;
            }
            GCU3StoryProgressionHelper.GetCurrentEvents(bookOfEvent.UniqueId, out EventDescription currentMainEvent, out _);

            if (currentMainEvent == null)
            {
                return false;
            }

            // Optional events returned alongside are discarded, so only the main event can satisfy
            // this condition.
            return currentMainEvent.UniqueId == _eventUid;
        }
    }
}
