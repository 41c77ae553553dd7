using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.Core.UI;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.UI;
using Drasario.Serialization;

namespace Drasario.Game.OnBoarding
{
    /// <summary>
    /// Condition for checking whether an optional Story Event has been previewed
    /// Although the event has not been started yet
    /// </summary>
    [MenuPath("Story/Optional Story Event Previewed")]
    public class OptionalEventPreviewedCondition : ICondition
    {
        public override bool Evaluate()
        {
            // Each guard returns false instead of throwing. This lets the condition be evaluated
            // outside the race selection menu, for example when there is no menu manager or
            // another menu is on top.
            if (!MenuContextManager.HasInstance)
            {
                return false;
            }

            // Only the most recent menu context is checked, and it must be a
            // RaceSelectionMenuContext.
            var context = MenuContextManager.Instance.GetLastContext(null) as RaceSelectionMenuContext;
            if (context == null)
            {
                return false;
            }

            if (!((RaceSelectionMenu)context.Handler).TryGetCurrentlyPreviewedEventUid(out var uid))
            {
                return false;
            }
            
            // If the previewed event cannot be resolved as optional or mandatory, it counts as not
            // optional.
            if (!GCU3StoryProgressionHelper.TryIsEventOptional(uid, out bool isOptional))
            {
                return false;
            }

            return isOptional;
        }
    }
    
    /// <summary>
    /// Condition for checking whether a specific Story Event has been previewed
    /// Although the event has not been started yet
    /// </summary>
    [MenuPath("Story/Specific Story Event Previewed")]
    public class StoryEventPreviewedCondition : ICondition
    {
        /// <summary>
        /// This is compared directly with the previewed event uid. It can be any event, optional or
        /// mandatory.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(EventDescription))]
        private UniqueId _eventUid = UniqueId.Invalid;
        
        public override bool Evaluate()
        {
            if (!MenuContextManager.HasInstance)
            {
                return false;
            }

            var context = MenuContextManager.Instance.GetLastContext(null) as RaceSelectionMenuContext;
            if (context == null)
            {
                return false;
            }

            if (!((RaceSelectionMenu)context.Handler).TryGetCurrentlyPreviewedEventUid(out var uid))
            {
                return false;
            }
            

            // Only the event currently previewed is checked. An event that was previewed earlier
            // and then left does not count.
            return uid == _eventUid;
        }
    }
}
