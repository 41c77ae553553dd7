/*
 * Watches the performance shop's sequence events and fires the trigger when a building placement
 * sequence stops after starting with the configured blueprint. Plugging subscribes
 * OnSequenceChanged to the current PerformanceShopGameMode and keeps that mode, so unplugging
 * detaches from the same instance. Between a Started and a Stopped event, the selected building's
 * blueprint id is kept in a field, and every Stopped event resets it.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.GCU3.Game.OnBoarding
{
    public class BuildingJustPlacedRuntimeContextTrigger : IGameModeRuntimeContextTrigger
    {
        private PerformanceShopGameMode _performanceShopGameMode;
        /// <summary>
        /// Blueprint id recorded at the last placement start; UniqueId.Invalid after construction
        /// and after each Stopped event.
        /// </summary>
        private UniqueId _currentPlacementBuildingBlueprintUniqueId = UniqueId.Invalid;
        
        public BuildingJustPlacedRuntimeContextTrigger(BuildingJustPlacedContextTrigger contextTrigger) : base(contextTrigger) { }

        /// <summary>
        /// Other sequence types are ignored; only Started and Stopped of a placement are used.
        /// </summary>
        private void OnSequenceChanged(ISequence sequence, Sequencer.SequenceEventType eventType)
        {
            BuildingPlacementSequence buildingPlacementSequence = sequence as BuildingPlacementSequence;
            if (buildingPlacementSequence != null)
            {
                if (eventType == Sequencer.SequenceEventType.Started)
                {
                    IBuilding selectedBuilding = buildingPlacementSequence.SelectedBuilding;
                    // A null selected building leaves the stored id as it was.
                    if (selectedBuilding != null)
                    {
                        _currentPlacementBuildingBlueprintUniqueId = selectedBuilding.ProfileBlueprint.UniqueId;
                    }
                }
                else if (eventType == Sequencer.SequenceEventType.Stopped)
                {
                    // Example: configured id B; Started with a building of blueprint B stores B;
                    // this Stopped finds B equal to B and, if the definition's condition also
                    // holds, fires.
                    if (_currentPlacementBuildingBlueprintUniqueId == (ContextTrigger as BuildingJustPlacedContextTrigger).BuildingBlueprintUniqueId)
                    {
                        if (ContextTrigger.EvaluateTriggerCondition())
                        {
                            // Reset before firing, so handlers of the trigger event already see no
                            // placement recorded.
                            _currentPlacementBuildingBlueprintUniqueId = UniqueId.Invalid;
                            CallTriggerEvent();
                            return;
                        }
                    }
                    // A Stopped that does not fire still clears the id, so a later Stopped with no
                    // new Started compares against UniqueId.Invalid.
                    _currentPlacementBuildingBlueprintUniqueId = UniqueId.Invalid;
                }
            }
        }

        protected override void PlugGameModeEvents()
        {
            // Detaching first keeps repeated plug calls from subscribing the handler twice.
            UnplugGameModeEvents();
            if (GameModeManager.Instance == null) return;
            if (ContextTrigger.IsCorrectGameModeContext(GameModeManager.Instance.CurrentGameMode))
            {
                // IsCorrectGameModeContext is true only for a PerformanceShopGameMode, so this
                // cast is non-null here.
                _performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
                _performanceShopGameMode.SequenceChanged += OnSequenceChanged;
            }
        }

        protected override void UnplugGameModeEvents()
        {
            if (_performanceShopGameMode != null)
            {
                _performanceShopGameMode.SequenceChanged -= OnSequenceChanged;
                _performanceShopGameMode = null;
            }
        }
    }
}
