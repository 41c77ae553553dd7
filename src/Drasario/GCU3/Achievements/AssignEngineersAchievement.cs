using Drasario.Common;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;

namespace Drasario.GCU3.Achievements
{
    /// <summary>
    /// Achievement agent that unlocks the achievement when a certain number of engineers are assigned to buildings.
    /// </summary>
    internal sealed class AssignEngineersAchievement : IAchievementAgent
    {
        #region Fields

        /// <summary>
        /// The achievement parameters.
        /// </summary>
        private AssignEngineersAchievementParameters _assignEngineersAchievementParameters;

        /// <summary>
        /// The save data containing the owned engineers.
        /// </summary>
        private GCU3OwnedEngineersSaveData _ownedEngineersSaveData;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="assignEngineersAchievementParameters">The achievement parameters.</param>
        public AssignEngineersAchievement(AssignEngineersAchievementParameters assignEngineersAchievementParameters)
        :base(assignEngineersAchievementParameters)
        {
            _assignEngineersAchievementParameters = assignEngineersAchievementParameters;

            GCU3SaveStrategy saveStrategy = GCU3SaveStrategy.Instance;
            // The save data is read eagerly, so a save strategy without a player module or player
            // data fails here rather than later.
            GCU3PlayerSaveModule playerSaveModule = saveStrategy.GetModule<GCU3PlayerSaveModule>();
            _ownedEngineersSaveData = playerSaveModule.PlayerSaveData.OwnedEngineers;
            _ownedEngineersSaveData.EngineerAssigned += OnEngineerAssigned;

            // The condition can be satisfied before constructing this class.
            // For example, when the achievement parameters expect four assigned engineer and the player has four assigned engineers before constructing this class,
            // the achievement will never be unlocked because no engineer is assigned after constructing this class.
            // This method check if the condition is already satisfied and unlock the achievement.
            EvaluateUnlockCondition();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Dispose.
        /// </summary>
        public override void Dispose()
        {
            _assignEngineersAchievementParameters = null;
            UnregisterEngineerAssignedEvent();
            _ownedEngineersSaveData = null;
            base.Dispose();
        }

        /// <summary>
        /// Invoked when the unlock condition of the achievement is satisfied.
        /// </summary>
        protected override void OnAchievementUnlocked()
        {
            base.OnAchievementUnlocked();

            UnregisterEngineerAssignedEvent();
        }

        private int CountBuildingEngineers()
        {
            int buildingEngineersCount = 0;

            // Sums assigned engineers over every building record; with no building records the
            // count is zero.
            for (int buildingEngineersSaveDataIndex = 0; buildingEngineersSaveDataIndex < _ownedEngineersSaveData.BuildingEngineersSaveData.Count; buildingEngineersSaveDataIndex++)
            {
                GCU3BuildingEngineersSaveData buildingEngineersSaveData = _ownedEngineersSaveData.BuildingEngineersSaveData[buildingEngineersSaveDataIndex];
                IReadOnlyList<UniqueId> associatedEngineers = buildingEngineersSaveData.AssociatedEngineers;

                int associatedEngineersCount = associatedEngineers.Count;
                buildingEngineersCount += associatedEngineersCount;
            }

            return buildingEngineersCount;
        }

        private void EvaluateUnlockCondition()
        {
            int assignedBuildingEngineersCount = CountBuildingEngineers();
            int requiredEngineersCount = _assignEngineersAchievementParameters.RequiredEngineersCount;
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.AssignEngineersAchievementTag>(GetType().Name, $"There are {assignedBuildingEngineersCount} engineers assigned to a building. The required number is {requiredEngineersCount}.");

            // A required count of zero or less unlocks on the first evaluation, which happens in
            // the constructor.
            if (assignedBuildingEngineersCount >= requiredEngineersCount)
            {
                UnlockAchievement();
                // Unsubscribing here as well as in OnAchievementUnlocked keeps later assignments
                // from re-evaluating even if the unlock hook is not reached synchronously;
                // removing a handler twice is harmless.
                UnregisterEngineerAssignedEvent();
            }
        }

        private void UnregisterEngineerAssignedEvent()
        {
            // Dispose nulls the save data after unregistering, so this guard makes a second
            // Dispose or a late unlock a no-op.
            if (_ownedEngineersSaveData != null)
            {
                _ownedEngineersSaveData.EngineerAssigned -= OnEngineerAssigned;
            }
        }

        /// <summary>
        /// Every assignment triggers a full recount rather than an increment, so engineers
        /// unassigned in between are reflected.
        /// </summary>
        private void OnEngineerAssigned(UniqueId buildingUID, UniqueId assignedEngineer)
        {
            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag.AssignEngineersAchievementTag>(GetType().Name, $"Engineer {assignedEngineer} assigned to building {buildingUID}. Reevaluate the unlock condition of the achievement.");
            EvaluateUnlockCondition();
        }
        #endregion
    }
}
