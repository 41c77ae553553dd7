/*
 * Defines a trigger for the warning raised before a configured story event's race starts, usable
 * in the performance shop or in any IGCU3RaceMode. Its condition needs the base check, a
 * RaceSelectionMenuContext as the last menu context, and a selected race entry whose event id
 * equals _eventUid. EventUid is exposed so the runtime can register that id with the career race
 * selection module.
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
    [MenuPath("Map/[Map] Warning Event Started")]
    public class WarningStoryEventStartedContextTrigger : IGameModeContextTrigger
    {
        [DtdSerializeField][UniqueIdLinker(typeof(EventDescription))]
        private UniqueId _eventUid = UniqueId.Invalid;
        public override bool IsInstantaneousOnly => false;

        /// <summary>
        /// Read by the runtime when plugging, to pass this id to AddWarningTriggeringRacesUid.
        /// </summary>
        public UniqueId EventUid
        {
            get { return _eventUid; }
        }

        public override IRuntimeContextTrigger ConstructRuntime()
        {
            return new WarningStoryEventStartedRuntimeContextTrigger(this);
        }

        public override bool EvaluateTriggerCondition()
        {
            // Example: with _eventUid E, race selection as the last context and a selected entry
            // for event E, all three parts pass; a selected entry for any other event makes the
            // result false.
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
            return MenuContextManager.Instance.GetLastContext() as RaceSelectionMenuContext != null;
        }

        private bool IsCorrectEvent()
        {
            if (!GameModeManager.HasInstance) return false;
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;
            if (currentGameMode == null) return false;
            // Only the first race selection module counts; no module or no selection gives false.
            currentGameMode.TryGetFirstModuleOfType(out IRaceSelectionDataModule module);
            if (module == null) return false;
            RaceSelectionDataElement selectionData = module.GetSelectedRaceSelectionData();
            if (selectionData == null) return false;
            return selectionData.EventUniqueId == _eventUid;
        }
    }
}
