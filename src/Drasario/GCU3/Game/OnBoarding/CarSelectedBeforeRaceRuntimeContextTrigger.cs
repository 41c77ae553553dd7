/*
 * Fires its definition's trigger when the current game mode's race selection module raises
 * RaceAndVehicleSelected and the definition's condition holds at that moment. Plugging looks up
 * the first IRaceSelectionDataModule and subscribes to it. The module is kept so that unplugging
 * detaches from the same instance and then forgets it.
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
    public class CarSelectedBeforeRaceRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        public CarSelectedBeforeRaceRuntimeContextTrigger(CarSelectedBeforeRaceContextTrigger contextTrigger): base(contextTrigger)
        {
        }

        private void OnRaceAndVehicleSelected()
        {
            // The condition is checked again here because the event alone does not tell which
            // event was chosen or which menu came last.
            if (ContextTrigger.EvaluateTriggerCondition())
            {
                CallTriggerEvent();
            }
        }

        private IRaceSelectionDataModule _raceSelectionDataModule;

        protected override void PlugGameModeEvents()
        {
            if (GameModeManager.Instance == null) return;
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            if (gameMode == null) return;

            gameMode.TryGetFirstModuleOfType(out _raceSelectionDataModule);

            if (_raceSelectionDataModule == null) return;

            _raceSelectionDataModule.RaceAndVehicleSelected += OnRaceAndVehicleSelected;
        }

        protected override void UnplugGameModeEvents()
        {
            if (_raceSelectionDataModule != null)
            {
                _raceSelectionDataModule.RaceAndVehicleSelected -= OnRaceAndVehicleSelected;
                _raceSelectionDataModule = null;
            }
        }
    }

}
