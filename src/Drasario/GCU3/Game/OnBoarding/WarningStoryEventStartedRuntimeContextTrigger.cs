/*
 * Fires its definition's trigger when the career race selection module raises
 * WarningBeforeRaceStart and the definition's condition holds. Plugging needs a current game mode
 * whose first IRaceSelectionDataModule is a CareerRaceSelectionDataModule. It passes the
 * configured event id to that module through AddWarningTriggeringRacesUid and subscribes the
 * handler. Unplugging detaches the handler and forgets the module.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class WarningStoryEventStartedRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        public WarningStoryEventStartedRuntimeContextTrigger(WarningStoryEventStartedContextTrigger contextTrigger): base(contextTrigger)
        {
        }

        private void OnWarningRaceStarted()
        {
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        private CareerRaceSelectionDataModule _careerSelectionDataModule;

        protected override void PlugGameModeEvents()
        {
            if (GameModeManager.Instance == null) return;
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            if (gameMode == null) return;

            gameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule module);
            // Any missing step ends plugging with nothing subscribed: no manager, no mode, no
            // module, a module that is not the career one, or a definition of another type.
            if (module == null) return;

            _careerSelectionDataModule = module as CareerRaceSelectionDataModule;
            if (_careerSelectionDataModule == null) return;

            WarningStoryEventStartedContextTrigger warningStoryEventStartedContextTrigger = ContextTrigger as WarningStoryEventStartedContextTrigger;
            if (warningStoryEventStartedContextTrigger == null) return;

            // The event id is handed to the module before the handler is attached.
            _careerSelectionDataModule.AddWarningTriggeringRacesUid(warningStoryEventStartedContextTrigger.EventUid);
            _careerSelectionDataModule.WarningBeforeRaceStart += OnWarningRaceStarted;
        }

        protected override void UnplugGameModeEvents()
        {
            if (_careerSelectionDataModule != null)
            {
                _careerSelectionDataModule.WarningBeforeRaceStart -= OnWarningRaceStarted;
                _careerSelectionDataModule = null;
            }
        }
    }
}
