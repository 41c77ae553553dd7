/*
 * Holds when the configured story event is completed, as reported by GCU3StoryProgressionHelper.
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
    /// Condition for a Story Event being completed
    /// </summary>
    [MenuPath("Story/Event Completed")]
    public class StoryEventCompletedCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
        private UniqueId _eventUid = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            // If the helper cannot determine completion for this id, the condition is treated as
            // unmet instead of using the out value.
            if (!GCU3StoryProgressionHelper.TryIsEventCompleted(_eventUid, out bool isCompleted))
            {
                return false;
            }
            
            return isCompleted;
        }
    }
}
