using System;
using System.Threading.Tasks;
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using Drasario.GearClubCommon.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// PerformanceShopQuickNavModule, handling navigation between buildings on the map
    /// </summary>
    public sealed class PerformanceShopQuickNavModule : IGameModeModule
    {
        private int _buildingIndex;
        private int _dockableBuildingIndex;
        private int _workshopsIndex;

        private ICursorNavigator _cursorNavigator;

        private ClubCamera _cameraFreeRoam;
        private BuildingMapperModule _buildingMapper;

        private PerformanceShopQuickNavModuleParameters _parameters;

        private Action _buildingSelectionUpdate;
        public event Action BuildingSelectionUpdated
        {
            add
            {
                // Removing the handler before adding it means the same handler is never subscribed
                // twice, however often it is added.
                _buildingSelectionUpdate -= value;
                _buildingSelectionUpdate += value;
            }
            remove => _buildingSelectionUpdate -= value;
        }

        public PerformanceShopQuickNavModule(IGameMode gameMode, PerformanceShopQuickNavModuleParameters parameters)
            : base(gameMode)
        {
            _parameters = parameters;
        }

        public int BuildingIndex => _buildingIndex;
        public int DockableBuildingIndex => _dockableBuildingIndex;

        public override void OnGameModeStop()
        {
            if (_cursorNavigator != null)
            {
                _cursorNavigator.MustUpdateSelection -= OnCursorSelectionUpdated;
                _cursorNavigator = null;
            }

            if (_cameraFreeRoam != null)
            {
                _cameraFreeRoam = null;
            }

            base.OnGameModeStop();
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            if (TryGetFirstSubModuleOfType(out _buildingMapper) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, "Couldn't retrieve BuildingMapper SubModule in QuickNavModule");
                return;
            }

            if (_cameraFreeRoam == null)
            {
                _cameraFreeRoam = PerformanceShopGameMode.Current.CameraFreeRoam;
            }
            
        }

        /// <summary>
        /// Pointing the camera to the next building in the list
        /// </summary>
        public void NavToNextBuilding()
        {
            var buildingsCount = _buildingMapper.Buildings.Count;
            _buildingIndex++;
            // Wraps to 0 after the last building; for example, with 3 buildings the index goes 2,
            // 0. An empty list throws on the indexing below.
            if (_buildingIndex >= buildingsCount) _buildingIndex = 0;
            AimAtBuilding(_buildingMapper.Buildings[_buildingIndex]);
        }

        /// <summary>
        /// Pointing the camera to the previous building in the list
        /// </summary>
        public void NavToPreviousBuilding()
        {
            _buildingIndex--;
            // Wraps to the last building from 0; with 3 buildings the index goes 0, 2.
            if (_buildingIndex < 0) _buildingIndex = _buildingMapper.Buildings.Count - 1;
            AimAtBuilding(_buildingMapper.Buildings[_buildingIndex]);
        }

        /// <summary>
        /// Pointing the camera to the next dockable building in the list
        /// </summary>
        public void NavToNextDockableBuilding()
        {
            var dockableBuildingsCount = _buildingMapper.DockableBuildings.Count;
            _dockableBuildingIndex++;
            if (_dockableBuildingIndex >= dockableBuildingsCount) _dockableBuildingIndex = 0;
            AimAtBuilding(_buildingMapper.DockableBuildings[_dockableBuildingIndex]);
        }

        /// <summary>
        /// Pointing the camera to the previous dockable building in the list
        /// </summary>
        public void NavToPreviousDockableBuilding()
        {
            _dockableBuildingIndex--;
            if (_dockableBuildingIndex < 0) _dockableBuildingIndex = _buildingMapper.DockableBuildings.Count - 1;
            AimAtBuilding(_buildingMapper.DockableBuildings[_dockableBuildingIndex]);
        }

        /// <summary>
        /// Pointing the camera to the next dockable building among buildingTypes in the list, moving the Docked Car to a new dock,
        /// aiming at it instantly and forcing the UI to update
        /// </summary>
        public async Task NavToNextWorkshop()
        {
            //  copying the dockedActor reference before moving
            var currentWorkshop = _buildingMapper.Workshops[_workshopsIndex];
            var workshopsCount = _buildingMapper.Workshops.Count;
            _workshopsIndex++;
            if (_workshopsIndex >= workshopsCount) _workshopsIndex = 0;
            // copying the building
            var nextWorkshop = _buildingMapper.Workshops[_workshopsIndex];

            // With a single workshop the wrap lands on the same one, so nothing is swapped and no
            // fade runs.
            if (currentWorkshop == nextWorkshop) return; // do not refresh if on the same workshop

            if (BaseSceneSingleton<GCU3FadeManager>.HasInstance)
            {
                // The screen is faded in before the docked actors are swapped and the camera
                // jumps, so the player never sees the change happen.
                await BaseSceneSingleton<GCU3FadeManager>.Instance.RegisterFaderRequest(this, _parameters.QuickNavFadeInDuration);
            }

            // Both actors are read before either is written, so the two workshops exchange their
            // docked actors without losing one.
            var tempActor = currentWorkshop.DockedActor;
            var copyNewActor = nextWorkshop.DockedActor;
            //  changing the reference of the dockedActor on the newWorkshop to be the currentWorkshop
            nextWorkshop.DockedActor = tempActor;
            DirectAimAtBuilding(nextWorkshop);
            nextWorkshop.ForceSelection();
            //  and vice versa
            currentWorkshop.DockedActor = copyNewActor;
            _buildingSelectionUpdate?.Invoke();

            if (BaseSceneSingleton<GCU3FadeManager>.HasInstance)
            {
                await BaseSceneSingleton<GCU3FadeManager>.Instance.UnregisterFaderRequest(this, _parameters.QuickNavFadeOutDuration);
            }
        }

        /// <summary>
        /// Pointing the camera to the previous dockable building among buildingTypes in the list, moving the Docked Car to a new dock,
        /// aiming at it instantly and forcing the UI to update
        /// </summary>
        public async Task NavToPreviousWorkshop()
        {
            //  copying the dockedActor reference before moving
            var currentWorkshop = _buildingMapper.Workshops[_workshopsIndex];
            var workshopsCount = _buildingMapper.Workshops.Count;
            _workshopsIndex--;
            // Wraps to the last workshop from 0; for example, with 4 workshops the index goes 0,
            // 3.
            if (_workshopsIndex < 0) _workshopsIndex = workshopsCount - 1;
            // copying the building
            var nextWorkshop = _buildingMapper.Workshops[_workshopsIndex];

            if (currentWorkshop == nextWorkshop) return; // do not refresh if on the same workshop

            if (BaseSceneSingleton<GCU3FadeManager>.HasInstance)
            {
                await BaseSceneSingleton<GCU3FadeManager>.Instance.RegisterFaderRequest(this, _parameters.QuickNavFadeInDuration);
            }

            var tempActor = currentWorkshop.DockedActor;
            var copyNewActor = nextWorkshop.DockedActor;
            //  changing the reference of the dockedActor on the newWorkshop to be the currentWorkshop
            nextWorkshop.DockedActor = tempActor;
            DirectAimAtBuilding(nextWorkshop);
            nextWorkshop.ForceSelection();
            //  and vice versa
            currentWorkshop.DockedActor = copyNewActor;
            _buildingSelectionUpdate?.Invoke();

            if (BaseSceneSingleton<GCU3FadeManager>.HasInstance)
            {
                await BaseSceneSingleton<GCU3FadeManager>.Instance.UnregisterFaderRequest(this, _parameters.QuickNavFadeOutDuration);
            }
        }

        /// <summary>
        /// Return true if a building is being looked at
        /// <param name="selectedBuilding"></param>
        /// </summary>
        public bool TryGetCurrentlySelectedBuilding(out IBuilding selectedBuilding)
        {
            var buildingsCount = _buildingMapper.Buildings.Count;

            // The index can be -1 after UpdateIndexes gets a building that is not in the list, and
            // it can be out of range after the list shrinks.
            if (_buildingIndex >= buildingsCount || _buildingIndex < 0)
            {
                selectedBuilding = null;
                return false;
            }

            selectedBuilding = _buildingMapper.Buildings[_buildingIndex];

            return selectedBuilding != null;
        }

        /// <summary>
        /// Update the indexes when using an agent directly aiming at building,
        /// you must use this method
        /// in order to correctly update indexes
        /// <param name="buildingSelected"></param>
        /// </summary>
        public void UpdateIndexes(IBuilding buildingSelected)
        {
            // IndexOf returns -1 for a building that is not mapped;
            // TryGetCurrentlySelectedBuilding treats that as no selection, but the Nav methods
            // would step from -1.
            _buildingIndex = _buildingMapper.Buildings.IndexOf(buildingSelected);

            if (buildingSelected is BuildingCarDock)
            {
                _dockableBuildingIndex = _buildingMapper.DockableBuildings.IndexOf(buildingSelected as BuildingCarDock);

                // Only these categories count as workshops; for any other dock, _workshopsIndex
                // keeps its previous value.
                switch (buildingSelected.BuildingSaveData.BuildingCategory)
                {
                    case BuildingCategory.Repair: // shop
                    case BuildingCategory.PerformanceShop:
                    case BuildingCategory.PartsDesignerPerfShop: // liverie editor : also workshop because of dock and for consistency reasons
                        _workshopsIndex = _buildingMapper.Workshops.IndexOf(buildingSelected as BuildingCarDock);
                        break;
                }
            }
        }

        /// <summary>
        /// Point the camera to the building position with a short travel during which other inputs are disabled
        /// <param name="building"></param>
        /// </summary>
        private void AimAtBuilding(IBuilding building)
        {
            var buildingPos = building.Center;
        }

        /// <summary>
        /// Point the camera to the building position instantly, without traveling
        /// <param name="building"></param>
        /// </summary>
        private void DirectAimAtBuilding(IBuilding building)
        {
            _cameraFreeRoam.MoveToLookAtTarget(building.transform.position);
        }

        private void OnCursorSelectionUpdated()
        {
            var building = CursorNavigatorHelper.GetCursorAimedBuilding(_cursorNavigator);
            if (building != null)
            {
                UpdateIndexes(building);
                _buildingSelectionUpdate?.Invoke();
            }
        }

        private void OnTravelEnded()
        {
            _cursorNavigator.ForceSightPosition(Vector3.zero);
        }
    }
}
