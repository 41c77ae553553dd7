/*
 * Defines a trigger for the moment a race and a car have both been chosen for a configured event,
 * usable in the performance shop or in any IGCU3RaceMode. Its condition combines the base check, a
 * test that the last menu context was vehicle selection, and a test that the race selection
 * module's selected entry belongs to _eventUid. The runtime built by ConstructRuntime calls
 * EvaluateTriggerCondition when the module reports the selection.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.UI;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game.OnBoarding
{
    [MenuPath("Map/[Map] Race And Car Selected")]
    public class CarSelectedBeforeRaceContextTrigger : IGameModeContextTrigger
    {
        /// <summary>
        /// Event id the selected race must carry; UniqueId.Invalid until set.
        /// </summary>
        [DtdSerializeField][UniqueIdLinker(typeof(EventDescription))]
        private UniqueId _eventUid = UniqueId.Invalid;
        public override bool IsInstantaneousOnly => false;
        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new CarSelectedBeforeRaceRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            // Short-circuits left to right, so IsCorrectEvent runs only when the base check and
            // the menu check both pass.
            return base.EvaluateTriggerCondition() && IsLastContextCorrect() && IsCorrectEvent();
        }

        public override bool IsCorrectGameModeContext(IGameMode gameMode)
        {
            if (gameMode == null) return false;
            return GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode != null ||
                GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode != null;
        }
        
        private bool IsLastContextCorrect()
        {
            if (!MenuContextManager.HasInstance) return false;
            return MenuContextManager.Instance.GetLastContext() is VehicleSelectionMenuContext;
        }

        private bool IsCorrectEvent()
        {
            if (!GameModeManager.HasInstance) return false;
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            if (currentGameMode == null) return false;
            // Takes the first IRaceSelectionDataModule on the mode; with none found, or with no
            // selected entry, the condition is false.
            currentGameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule module);
            if (module == null) return false;
            RaceSelectionDataElement selectionData = module.GetSelectedRaceSelectionData();
            if (selectionData == null) return false;
            return selectionData.EventUniqueId == _eventUid;
        }
    }
}
