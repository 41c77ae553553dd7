/*
 * Unlocks the achievement when the player erects a building whose id appears in the configured
 * list. The constructor subscribes to the game mode manager, and each time a performance shop game
 * mode starts, the agent fetches that mode's BuildingPlacementSequence and listens to its
 * PlacementOK event. Each placement is checked for being an erection of a listed building.
 * Stopping the game mode drops the sequence subscription, and unlocking drops it as well, while
 * Dispose also removes the game mode handlers.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    internal sealed class BuildingPlacedAchievement : IAchievementAgent
    {
        #region Fields

        private BuildingPlacedAchievementParameters _buildingPlacedAchievementParameters;
        /// <summary>
        /// Holds the sequence of the running performance shop mode; null when no such mode is
        /// running, which the unregister paths check before removing handlers.
        /// </summary>
        private BuildingPlacementSequence _buildingPlacementSequence;
        #endregion

        internal BuildingPlacedAchievement(BuildingPlacedAchievementParameters buildingPlacedAchievementParameters)
        : base(buildingPlacedAchievementParameters)
        {
            _buildingPlacedAchievementParameters = buildingPlacedAchievementParameters;
			// Reads Instance directly, so a GameModeManager must exist when this agent is
			// constructed.
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted += OnGameModeStarted;
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped += OnGameModeStopped;
        }

        #region Methods

        /// <summary>
        /// Dispose.
        /// </summary>
        public override void Dispose()
        {
            _buildingPlacedAchievementParameters = null;
            // The game mode handlers are removed first so that no new sequence subscription can be
            // created while the remaining state is being cleared.
            UnregisterGameModeEvents();
            UnregisterBuildingPlacedEvent();
            _buildingPlacementSequence = null;
            base.Dispose();
        }

        /// <summary>
        /// Invoked when the unlock condition of the achievement is satisfied.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            UnregisterBuildingPlacedEvent();
        }

		private void UnregisterGameModeEvents()
		{
			// HasInstance is checked because the scene singleton may already be gone when the
			// agent is disposed.
			if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
			{
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStarted -= OnGameModeStarted;
				BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.GameModeStopped -= OnGameModeStopped;
			}
		}

		private void UnregisterBuildingPlacedEvent()
		{
			if (_buildingPlacementSequence != null)
			{
				_buildingPlacementSequence.PlacementOK -= OnBuildingPlaced;
			}
		}

		private bool EvaluateCondition(IBuilding building, PlacementIntention intention)
		{
			// Moving an existing building fires the same event, so only a new placement counts toward the
			// achievement.
			return intention.IsErection() &&
				IsValidBuilding(building);
		}

		/// <summary>
		/// Linear scan over the configured ids; an empty list returns false, so the achievement can
		/// then never unlock. For example, with the list [A, B] and a placed building B, the match
		/// is found at index 1 and the method returns true.
		/// </summary>
		private bool IsValidBuilding(IBuilding building)
		{
			int availableBuildingsCount = _buildingPlacedAchievementParameters.AvailableBuildingsCount;
			for (int availableBuildingIndex = 0; availableBuildingIndex < availableBuildingsCount; ++availableBuildingIndex)
			{
				UniqueId availableBuildingId = _buildingPlacedAchievementParameters.GetAvailableBuildingIdAt(availableBuildingIndex);
				if (availableBuildingId == building.BuildingUId)
				{
					return true;
				}
			}

			return false;
		}

        private void ListenBuildingPlacedEvent(PerformanceShopGameMode performanceShopGameMode)
		{
			_buildingPlacementSequence = performanceShopGameMode.GetSequence<BuildingPlacementSequence>();
			// The handler is added only here, and OnGameModeStopped removes it along with the
			// sequence reference, so each started mode gets its own subscription.
			_buildingPlacementSequence.PlacementOK += OnBuildingPlaced;
		}

		private void OnGameModeStarted(IGameMode gameMode)
		{
            // Any game mode that is not a performance shop is ignored, leaving no placement
            // listener.
            PerformanceShopGameMode performanceShopGameMode = gameMode as PerformanceShopGameMode;
            if (performanceShopGameMode == null)
            {
                return;
            }

			ListenBuildingPlacedEvent(performanceShopGameMode);
		}

		private void OnGameModeStopped(IGameMode gameMode)
		{
			if (_buildingPlacementSequence != null)
			{
				_buildingPlacementSequence.PlacementOK -= OnBuildingPlaced;
				// Clearing the reference makes later UnregisterBuildingPlacedEvent calls do
				// nothing for the stopped mode.
				_buildingPlacementSequence = null;
			}
		}

		private void OnBuildingPlaced(IBuilding building, PlacementIntention intention)
		{
			IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.BuildingPlacedAchievementTag>(GetType().Name, $"Building Placed ({intention}): {building}");

			// Every PlacementOK is logged, including moves, but only a matching erection reaches
			// UnlockAchievement.
			if (EvaluateCondition(building, intention))
			{
				UnlockAchievement();
			}
		}
        #endregion
    }
}
