/*
 * Unlocks when the hero finishes a race without giving up while driving the vehicle model whose
 * description id is configured in WinWithVehicleAchievementParameters. No win is checked, so
 * finishing any race counts. On race finish it compares the hero's saved vehicle model description
 * id with the configured id; a mismatch is only logged.
 */
namespace Drasario.GCU3.Achievements
{
    using System;
    using Drasario.Core;
    using Drasario.Racing.Catalogs;
    using Drasario.Common;
    using Drasario.Racing.Game;
    using UnityEngine;

    [Serializable]
    internal sealed class WinWithVehicleAchievementParameters : AchievementParameter
    {
        #region Properties

        internal UniqueId VehicleDescriptionId { get { return _vehicleDescriptionId; } }

        #endregion

        #region Serialized Fields

        /// <summary>
        /// Left unset, this stays UniqueId.Invalid, and only a hero vehicle whose description id
        /// equals Invalid would match.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehicleDescription))]
        private UniqueId _vehicleDescriptionId = UniqueId.Invalid;

        #endregion
    }

    /// <summary>
    /// <see cref="IAchievementAgent"/> implementation.<br/>
    /// The player has finished a race with a chosen vehicle model.
    /// </summary>
    internal sealed class WinWithVehicleAchievement : IRaceAchievementAgent
    {
        #region Private Fields

        private WinWithVehicleAchievementParameters _winWithVehicleAchievementParameters;

        #endregion

        #region Constructors

        internal WinWithVehicleAchievement(WinWithVehicleAchievementParameters achievementParameter) : base(achievementParameter)
        {
            _winWithVehicleAchievementParameters = achievementParameter;
        }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            _winWithVehicleAchievementParameters = null;

            base.Dispose();
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceFinished(bool gaveUp)
        {
            if (gaveUp)
            {
                return;
            }

            // The id comes from the hero's saved vehicle data, following its model to the vehicle
            // description.
            UniqueId vehicleDescriptionUniqueId = HeroRacer.Data.VehicleSaveData.VehicleModel.VehicleDescription.UniqueId;
            UniqueId achievementRequirementVehicleModelId = _winWithVehicleAchievementParameters.VehicleDescriptionId;
            // Uses UniqueId's equality operator. Any other model only produces the debug log
            // below.
            if (vehicleDescriptionUniqueId == achievementRequirementVehicleModelId)
            {
                UnlockAchievement();
                return;
            }

            IDrasarioLogger.LogDebug<GCU3AchievementLoggerTag>(GetType().Name, $"Finish a race with vehicle {vehicleDescriptionUniqueId}, but {achievementRequirementVehicleModelId} expected for this achievement.");
        }

        #endregion
    }
}
