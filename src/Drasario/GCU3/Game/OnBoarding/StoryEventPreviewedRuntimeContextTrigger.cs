/*
 * Fires its definition's trigger when a race is previewed in the race selection menu. It listens
 * in two stages: ContextChange tells it when race selection is the last context, and it then
 * subscribes to that menu's RacePreviewed event. It drops that subscription as soon as a change
 * leaves race selection. _raceSelectionMenu holds the menu currently subscribed, so each exit path
 * can detach it.
 */
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class StoryEventPreviewedRuntimeContextTrigger : IGenericRuntimeContextTrigger<StoryEventPreviewedContextTrigger>
    {
        public StoryEventPreviewedRuntimeContextTrigger(StoryEventPreviewedContextTrigger contextTrigger) : base(contextTrigger) { }

        /// <summary>
        /// Menu whose RacePreviewed event is subscribed; null while not listening.
        /// </summary>
        private RaceSelectionMenu _raceSelectionMenu;
        
        private void OnMenuContextChanged(MenuContext context)
        {
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                RaceSelectionMenuContext raceSelectionMenuContext = context as RaceSelectionMenuContext;
                if (raceSelectionMenuContext == null)
                {
                    UnplugMenuEvents();
                    return;
                }

                // The explicit cast throws if the context's handler is not a RaceSelectionMenu.
                _raceSelectionMenu = (RaceSelectionMenu)raceSelectionMenuContext.Handler;
                _raceSelectionMenu.RacePreviewed += OnRacePreviewed;
            }
            else
            {
                UnplugMenuEvents();
            }
        }

        private void OnRacePreviewed(RaceSelectionDataElement raceDescription)
        {
            // Checked on each preview, so a preview after the last context has moved away does not
            // fire.
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        protected override void PlugEvents()
        {
            if (MenuContextManager.Instance != null)
            {
                MenuContextManager.Instance.ContextChange += OnMenuContextChanged;
            }
        }

        protected override void UnplugEvents()
        {
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextChange -= OnMenuContextChanged;
            }
            // The menu-level handler is removed too, so no preview reaches this object after
            // unplugging.
            UnplugMenuEvents();
        }

        private void UnplugMenuEvents()
        {
            if (_raceSelectionMenu != null)
            {
                _raceSelectionMenu.RacePreviewed -= OnRacePreviewed;
                _raceSelectionMenu = null;
            }
        }
    }
}
