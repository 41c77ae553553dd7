/*
 * Follows the vehicle parts the player equips in the performance shop and hands each parts switch
 * to the abstract OnPartsSwitched. Listening is built in a chain. When a game mode starts, the
 * agent keeps it if it is a PerformanceShopGameMode and subscribes to selection changes of each
 * BuildingCarDock, including docks added later. Selecting a building subscribes to its
 * docked-actor changes, and the docked actor's parts module then raises PartsSwitchedEvent. Each
 * level drops its previous subscription before adding a new one, so one dock and one parts module
 * are followed at a time. Stopping the game mode, unlocking or Dispose tear the chain down.
 */
namespace Drasario.GCU3.Achievements
{
    using System.Collections.Generic;
    using Drasario.Racing.Catalogs;
    using Drasario.Core.Game;
    using Drasario.GCU3.Game.PerformanceShop;
    using Drasario.Racing.Actor.VehicleActor;

    /// <summary>
    /// Base class for creating an achievement agent that requires checking the <see cref="VehiclePart"/> equipped by the user.<br/>
    /// Currently this is only use in the PerformanceShop.
    /// </summary>
    internal abstract class IEquippedPartAchievementAgent : IAchievementAgent
    {
        #region Private Fields

        private PerformanceShopGameMode _performanceShopGameMode;
        private BuildingCarDock _currentSelectedBuilding;
        private VehicleActorPartsModule _currentVehicleActorPartsModule;
        /// <summary>
        /// Only BuildingCarDock buildings whose SelectionChanged carries this agent's handler, kept
        /// so each of those subscriptions can be removed later.
        /// </summary>
        private List<IBuilding> _buildings;

        #endregion

        #region Constructors

        internal IEquippedPartAchievementAgent(AchievementParameter achievementParameter) : base(achievementParameter)
        {
            _buildings = new List<IBuilding>();

            // These two subscriptions last for the agent's whole life. Only Dispose removes them,
            // so later game modes still reach the agent after an unlock.
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStarted;
            BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
        }

        #endregion

        #region Unregister Events

        private void UnregisterBuildingsChangedEvent()
        {
            if (_buildings != null)
            {
                // Walks backwards because UnregisterBuildingChangedEvent removes the building from
                // _buildings. A forward loop would skip the element shifted into the removed slot.
                for (int i = _buildings.Count - 1; i >= 0; i--)
                {
                    UnregisterBuildingChangedEvent(_buildings[i]);
                }
            }

            if (_performanceShopGameMode != null)
            {
                _performanceShopGameMode.BuildingAdded -= OnBuildingAdded;
                _performanceShopGameMode.BuildingRemoved -= OnBuildingRemoved;
            }
        }

        private void UnregisterBuildingChangedEvent(IBuilding building)
        {
            if (building == null)
            {
                return;
            }

            building.SelectionChanged -= OnBuildingSelectionChanged;
            // For a building that was never added, such as a non-dock building reported by
            // BuildingRemoved, Remove returns false and detaching the unattached handler does
            // nothing.
            _buildings.Remove(building);
        }

        private void UnregisterActorDockedEvent()
        {
            if (_currentSelectedBuilding != null)
            {
                _currentSelectedBuilding.DockedActorChanged -= OnActorDockedInWorkshop;
            }
        }

        private void UnregisterPartSwitchedEvent()
        {
            if (_currentVehicleActorPartsModule != null)
            {
                _currentVehicleActorPartsModule.PartsSwitchedEvent -= OnPartsSwitched;
            }
        }

        #endregion

        #region Listen Events

        private void ListenToBuildingsChangedEvent()
        {
            if (_performanceShopGameMode == null)
            {
                return;
            }

            // The count is read once; the loop body adds to _buildings, not to CurrentBuildings.
            for (int index = _performanceShopGameMode.CurrentBuildings.Count, i = 0; i < index; i++)
            {
                ListenToBuildingChangedEvent(_performanceShopGameMode.CurrentBuildings[i]);
            }

            _performanceShopGameMode.BuildingAdded += OnBuildingAdded;
            _performanceShopGameMode.BuildingRemoved += OnBuildingRemoved;
        }

        private void ListenToBuildingChangedEvent(IBuilding building)
        {
            // Non-dock buildings are ignored, since only a car dock can lead to a docked actor.
            if (!(building is BuildingCarDock))
            {
                return;
            }

            building.SelectionChanged += OnBuildingSelectionChanged;
            _buildings.Add(building);
        }

        private void ListenToActorDockedEvent(IBuilding building)
        {
            // The as cast leaves the field null when the selected building is not a dock, and the
            // next UnregisterActorDockedEvent then has nothing to detach.
            _currentSelectedBuilding = building as BuildingCarDock;

            if (_currentSelectedBuilding != null)
            {
                // A vehicle already docked when the building is selected is hooked right away
                // instead of waiting for DockedActorChanged.
                if (_currentSelectedBuilding.DockedActor != null)
                {
                    ListenToPartSwitchedEvent(_currentSelectedBuilding.DockedActor);
                }

                _currentSelectedBuilding.DockedActorChanged += OnActorDockedInWorkshop;
            }
        }

        private void ListenToPartSwitchedEvent(Drasario.Game.Actor.IActor actor)
        {
            if (actor == null)
            {
                return;
            }

            // The out argument overwrites the field even when the lookup fails, so the module
            // watched before is no longer referenced.
            if (!actor.TryGetFirstModule(out _currentVehicleActorPartsModule))
            {
                return;
            }

            _currentVehicleActorPartsModule.PartsSwitchedEvent += OnPartsSwitched;
        }

        #endregion

        #region Event Handlers

        private void OnGameModeStarted(IGameMode mode)
        {
            // Uses the manager's CurrentGameMode rather than the mode argument. For any other mode
            // the field becomes null and ListenToBuildingsChangedEvent returns without
            // subscribing.
            IGameMode currentGameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode;
            _performanceShopGameMode = currentGameMode as PerformanceShopGameMode;

            ListenToBuildingsChangedEvent();
        }

        private void OnGameModeStopped(IGameMode mode)
        {
            // These calls only detach handlers; the fields keep their references until they are
            // replaced or Dispose clears them.
            UnregisterBuildingsChangedEvent();
            UnregisterActorDockedEvent();
            UnregisterPartSwitchedEvent();
        }

        private void OnBuildingAdded(IBuilding building)
        {
            ListenToBuildingChangedEvent(building);
        }

        private void OnBuildingRemoved(IBuilding building)
        {
            UnregisterBuildingChangedEvent(building);
        }

        /// <summary>
        /// The selection data is ignored. Any selection change moves the docked-actor watch to the
        /// building that raised it.
        /// </summary>
        private void OnBuildingSelectionChanged(IBuilding building, SelectedSequenceData selectionData)
        {
            UnregisterActorDockedEvent();
            ListenToActorDockedEvent(building);
        }

        private void OnActorDockedInWorkshop(Drasario.Game.Actor.IActor dockedActor)
        {
            UnregisterPartSwitchedEvent();
            ListenToPartSwitchedEvent(dockedActor);
        }

        #endregion

        #region Abstract Methods

        protected abstract void OnPartsSwitched(List<VehiclePart> parts, bool applyToSave);

        #endregion

        #region IAchievementAgent

        public override void Dispose()
        {
            // If the "GameModeManager" already got destroyed, we should not try to get instance of it.
            if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
            {
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
                BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
            }

            UnregisterBuildingsChangedEvent();
            UnregisterActorDockedEvent();
            UnregisterPartSwitchedEvent();

            _performanceShopGameMode = null;
            _currentSelectedBuilding = null;
            _currentVehicleActorPartsModule = null;

            _buildings?.Clear();
            _buildings = null;

            base.Dispose();
        }

        /// <summary>
        /// Stops following the current shop. GameModeStarted is still subscribed, so the next game
        /// mode start rebuilds the chain.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            UnregisterBuildingsChangedEvent();
            UnregisterActorDockedEvent();
            UnregisterPartSwitchedEvent();
        }

        #endregion
    }
}
