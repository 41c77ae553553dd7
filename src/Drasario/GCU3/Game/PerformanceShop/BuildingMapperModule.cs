using System;
using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// GameMode module that maps buildings in the game world.
    /// </summary>
    public sealed class BuildingMapperModule : IGameModeModule
    {
        //------------------------------------------------------------------------
        // Public Members
        //------------------------------------------------------------------------
        #region Public Members

        /// <summary>
        /// List of available buildings (built then upgraded) in the game world.
        /// </summary>
        public List<IBuilding> Buildings => _buildings;

        /// <summary>
        /// List of available buildings we can dock a car in in the game world.
        /// </summary>
        public List<BuildingCarDock> DockableBuildings => _dockableBuildings;

        /// <summary>
        /// List of available workshops in the game world.
        /// </summary>
        public List<BuildingCarDock> Workshops => _workshops;

        /// <summary>
        /// Event called when a building is removed from the game world.
        /// </summary>
        public event Action BuildingRemoved
        {
            // Removing before adding means a handler added twice still runs only once.
            add { _buildingRemovedEvent -= value; _buildingRemovedEvent += value; }
            remove { _buildingRemovedEvent -= value; }
        }


        /// <summary>
        /// Called when the Game Mode Stops, after unloading.
        /// </summary>
        public override void OnGameModeStop()
        {
            base.OnGameModeStop();

            // The owning game mode must be a PerformanceShopGameMode, or this throws
            // NullReferenceException.
            PerformanceShopGameMode gameMode = GameMode as PerformanceShopGameMode;

            gameMode.BuildingAdded -= OnBuildingAdded;
            gameMode.BuildingRemoved -= OnBuildingRemoved;

            // The lists are set to null here and not recreated, so a stop followed by a restart of
            // the same module fails in OnGameModeStart.
            if (_buildings != null)
            {
                _buildings.Clear();
                _buildings = null;
            }

            if (_dockableBuildings != null)
            {
                _dockableBuildings.Clear();
                _dockableBuildings = null;
            }

            if (_workshops != null)
            {
                _workshops.Clear();
                _workshops = null;
            }
        }

        /// <summary>
        /// Called when the Game Mode starts, after loading.
        /// </summary>
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            PerformanceShopGameMode gameMode = GameMode as PerformanceShopGameMode;

            // Subscribes before copying the current buildings; a building added in between could
            // be listed twice.
            gameMode.BuildingAdded += OnBuildingAdded;
            gameMode.BuildingRemoved += OnBuildingRemoved;

            foreach (IBuilding building in gameMode.CurrentBuildings)
            {
                _buildings.Add(building);
                if (building is BuildingCarDock)
                {
                    _dockableBuildings.Add(building as BuildingCarDock);
                    BuildingCategory category = building.BuildingSaveData.BuildingCategory;
                    // Only the mechanical, body and tuning garage categories count as workshops;
                    // other dockable buildings stay out of that list.
                    if (category == BuildingCategory.GarageMechanical || category == BuildingCategory.GarageBody || category == BuildingCategory.GarageTuning)
                    {
                        _workshops.Add(building as BuildingCarDock);
                    }
                }
            }

            SortBuidlings();
        }

        /// <summary>
        /// Sorts buildings list by main cell of the buildings.
        /// </summary>
        private void SortBuidlings()
        {
            SortByMainCells(_buildings);
            SortByMainCells(_dockableBuildings);
            SortByMainCells(_workshops);
        }

        /// <summary>
        /// Sorts a list of buildings by main cell.
        /// </summary>
        /// <typeparam name="T">parameter of the list with class</typeparam>
        /// <param name="buildingsToSort">list of buildings to sort</param>
        private void SortByMainCells<T>(List<T> buildingsToSort) where T : IBuilding
        {
            // Lists with 0 or 1 element are already in order.
            if (buildingsToSort.Count > 1)
            {
                buildingsToSort.Sort(
                    (T a, T b) => {
                        // Sorts by Z first and then by X, so buildings are ordered row by row. For
                        // example (X 5, Z 1) comes before (X 0, Z 2).
                        var comparison = (a.BuildingSaveData.MainCellZ).CompareTo(b.BuildingSaveData.MainCellZ);
                        if (comparison != 0)
                            return comparison;
                        else
                            return ((a.BuildingSaveData.MainCellX)).CompareTo(b.BuildingSaveData.MainCellX);
                    }
                );
            }
        }

        /// <summary>
        /// Called when a building is added to the city.
        /// </summary>
        /// <param name="building">Building added.</param>
        private void OnBuildingAdded(IBuilding building)
        {
            // The building is not checked for duplicates; adding it twice puts two entries in the
            // lists.
            _buildings.Add(building);
            if (building is BuildingCarDock)
            {
                _dockableBuildings.Add(building as BuildingCarDock);
                BuildingCategory category = building.BuildingSaveData.BuildingCategory;
                if (category == BuildingCategory.GarageMechanical || category == BuildingCategory.GarageBody || category == BuildingCategory.GarageTuning)
                {
                    _workshops.Add(building as BuildingCarDock);
                }
            }

            SortBuidlings(); 
        }

        /// <summary>
        /// Called when a building is removed from the city.
        /// </summary>
        /// <param name="building">Building removed.</param>
        private void OnBuildingRemoved(IBuilding building)
        {
            _buildings.Remove(building);
            if (building is BuildingCarDock)
            {
                _dockableBuildings.Remove(building as BuildingCarDock);
                // The category is read again at removal; if it changed since the building was
                // added, the building can stay in the workshop list.
                BuildingCategory category = building.BuildingSaveData.BuildingCategory;
                if (category == BuildingCategory.GarageMechanical || category == BuildingCategory.GarageBody || category == BuildingCategory.GarageTuning)
                {
                    _workshops.Remove(building as BuildingCarDock);
                }
            }
            // Listeners are told before the lists are sorted again. Removing an item does not
            // change the order of the rest, so they still see a sorted list.
            _buildingRemovedEvent?.Invoke();

            SortBuidlings();
        }
        #endregion // Public Members

        //------------------------------------------------------------------------
        // Constructors
        //------------------------------------------------------------------------
        #region Constructors

        /// <summary>
        /// Creates a <see cref="BuildingMapperModule"/>.
        /// </summary>
        /// <param name="gameMode">Game Mode that is using this module.</param>
        public BuildingMapperModule(IGameMode gameMode) : base(gameMode)
        {
        }
        #endregion // Constructors 

        //------------------------------------------------------------------------
        // Private Members
        //------------------------------------------------------------------------
        #region Private Members

        List<IBuilding> _buildings = new List<IBuilding>();
        List<BuildingCarDock> _dockableBuildings = new List<BuildingCarDock>();
        List<BuildingCarDock> _workshops = new List<BuildingCarDock>();

        /// <summary>
        /// Event called when a building is removed from the game world.
        /// </summary>
        Action _buildingRemovedEvent;

        #endregion // Private Members
    }
}
