/*
 * Unlocks the achievement when enough car park buildings hold a docked vehicle. While a
 * performance shop game mode runs, the agent subscribes to the dock event of each car park
 * BuildingCarDock, existing ones first and later ones through the BuildingAdded event, and records
 * each one in a list so it can unsubscribe later. Each dock event recounts the mode's saved
 * buildings instead of keeping a running total. Stopping the mode, unlocking or Dispose removes
 * all building and dock subscriptions. Unlocking and Dispose also remove the game mode handlers.
 * No count is done until a vehicle docks.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
	/// <summary>
	/// Achievement agent that unlocks the achievement when the number of parking spots holding a docked car reaches the configured number.
	/// </summary>
	internal sealed class EnthusiastClubAchievement : IAchievementAgent
	{
		#region Fields
		
		private EnthusiastClubAchievementParameters _enthusiastClubAchievementParameters;
		private PerformanceShopGameMode _performanceShopGameMode;
		/// <summary>
		/// Docks currently subscribed to; entries are removed as they are unsubscribed.
		/// </summary>
		private List<BuildingCarDock> _buildingCarDocks;
		#endregion

		#region Constructor
		
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="enthusiastClubAchievementParameters">The achievement parameters.</param>
		public EnthusiastClubAchievement(EnthusiastClubAchievementParameters enthusiastClubAchievementParameters)
		: base(enthusiastClubAchievementParameters)
		{
			_enthusiastClubAchievementParameters = enthusiastClubAchievementParameters;
			_buildingCarDocks = new List<BuildingCarDock>();
			// Instance is read directly here, so a GameModeManager must exist when the agent is
			// built.
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStarted;
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
		}
		#endregion

		#region Methods

		/// <summary>
		/// Dispose.
		/// </summary>
		public override void Dispose()
		{
			_enthusiastClubAchievementParameters = null;
			UnregisterGameModeEvents();
			UnregisterBuildingsEvents();
			_performanceShopGameMode = null;
			// UnregisterBuildingsEvents has already emptied the list; Clear only covers entries it
			// could not reach.
			_buildingCarDocks.Clear();
			_buildingCarDocks = null;
			base.Dispose();
		}

		/// <summary>
		/// Invoked when the unlock condition of the achievement is satisfied.
		/// </summary>
		protected override void OnAchievementUnlocked()
		{
			base.OnAchievementUnlocked();

			UnregisterGameModeEvents();

			UnregisterBuildingsEvents();
		}
		
		private bool EvaluateCondition()
		{
			// For example, with RequiredCarsNumberInClub at 10 and nine occupied car parks, this
			// returns false; the tenth docked car makes it true.
			return CountVehiclesOnParkingSpots() >= _enthusiastClubAchievementParameters.RequiredCarsNumberInClub;
		}

		/// <summary>
		/// Counts the saved buildings of the parking category that hold a docked vehicle.
		/// </summary>
		/// <returns>
		/// The number of vehicles on parking spots.
		/// </returns>
		private int CountVehiclesOnParkingSpots()
		{
			int vehiclesOnParkingSpots = 0;
			int buildingSaveDataCount = _performanceShopGameMode.PerformanceShopSaveData.Buildings.Count;

			for (int buildingSaveDataIndex = 0; buildingSaveDataIndex < buildingSaveDataCount; ++buildingSaveDataIndex)
			{
				GCU3BuildingSaveData buildingSaveData = _performanceShopGameMode.PerformanceShopSaveData.Buildings[buildingSaveDataIndex];

				if (!IsParking(buildingSaveData))
				{
					continue;
				}

				if (!HasDockedCar(buildingSaveData))
				{
					continue;
				}

				vehiclesOnParkingSpots++;
			}

			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.EnthusiastClubAchievementTag>(GetType().Name, $"Count Vehicles On Parking Spots : {vehiclesOnParkingSpots}");
			return vehiclesOnParkingSpots;
		}

		private bool IsParking(GCU3BuildingSaveData buildingSaveData)
		{
			return buildingSaveData.BuildingCategory == BuildingCategory.CarPark;
		}

		private bool HasDockedCar(GCU3BuildingSaveData buildingSaveData)
		{
			// A building counts as holding a car only when its saved docked vehicle model id is
			// not Invalid.
			return buildingSaveData.DockedVehicleModelUID != Drasario.Core.UniqueId.Invalid;
		}

		private void UnregisterGameModeEvents()
		{
			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
			}
		}

		private void UnregisterBuildingsEvents()
		{
			if (_performanceShopGameMode != null)
			{
				_performanceShopGameMode.BuildingAdded -= OnBuildingAdded;
				_performanceShopGameMode.BuildingRemoved -= OnBuildingRemoved;
			}

			if (_buildingCarDocks != null)
			{
				// Iterates backwards because UnregisterActorDockedEvent removes each dock from
				// this same list; for [A, B, C], indices 2, 1 and 0 remove C, B and A without
				// skipping any.
				for (int buildingCarDockIndex = _buildingCarDocks.Count - 1; buildingCarDockIndex >= 0; buildingCarDockIndex--)
				{
					UnregisterActorDockedEvent(_buildingCarDocks[buildingCarDockIndex]);
				}
			}
		}

		private void UnregisterActorDockedEvent(BuildingCarDock buildingCarDock)
		{
			if (buildingCarDock == null)
			{
				return;
			}

			buildingCarDock.ActorDockedEvent -= OnActorDocked;

			if (_buildingCarDocks != null)
			{
				_buildingCarDocks.Remove(buildingCarDock);
			}
		}

		private void ListenCarDocked(IBuilding building)
		{
			// Buildings that are not docks are never subscribed, so OnBuildingRemoved only has
			// docks to handle.
			if (building is not BuildingCarDock carDock)
			{
				return;
			}

			// The same CarPark check that IsParking uses for counting, so only docks that can
			// affect the count trigger a recount.
			if (carDock.BuildingSaveData.BuildingCategory != BuildingCategory.CarPark)
			{
				return;
			}

			carDock.ActorDockedEvent += OnActorDocked;
			_buildingCarDocks.Add(carDock);
		}

		private void ListenBuildingsEvents()
		{
			if (_performanceShopGameMode == null)
			{
				return;
			}

			// Buildings already present when the mode starts are subscribed here, before the add
			// and remove events take over for later ones.
			int buildingCount = _performanceShopGameMode.CurrentBuildings.Count;

			for (int buildingIndex = 0; buildingIndex < buildingCount; ++buildingIndex)
			{
				ListenCarDocked(_performanceShopGameMode.CurrentBuildings[buildingIndex]);
			}

			_performanceShopGameMode.BuildingAdded += OnBuildingAdded;
			_performanceShopGameMode.BuildingRemoved += OnBuildingRemoved;
		}

		private void OnGameModeStarted(IGameMode mode)
		{
			// For any other mode the cast yields null and ListenBuildingsEvents returns without
			// subscribing.
			_performanceShopGameMode = mode as PerformanceShopGameMode;
			ListenBuildingsEvents();
		}

		private void OnGameModeStopped(IGameMode mode)
		{
			// Runs before the reference is cleared, because removing the add and remove handlers
			// needs the mode.
			UnregisterBuildingsEvents();
			_performanceShopGameMode = null;
		}

		private void OnBuildingAdded(IBuilding building) 
		{
			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.EnthusiastClubAchievementTag>(GetType().Name, $"On Building Added : {building}");
			ListenCarDocked(building);
		}

		private void OnBuildingRemoved(IBuilding building) 
		{
			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.EnthusiastClubAchievementTag>(GetType().Name, $"On Building Removed {building}");
			if(building is BuildingCarDock carDock)
			{
				UnregisterActorDockedEvent(carDock);
			}
		}

		private void OnActorDocked(Drasario.Game.Actor.IActor actor) 
		{
			// The full recount reads save data on every dock event, so it reflects buildings added
			// or removed since the last event.
			if(EvaluateCondition())
			{
				UnlockAchievement();
			}
		}

		#endregion
	}
}
