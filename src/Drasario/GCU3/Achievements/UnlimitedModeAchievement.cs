/*
 * Counts races that end with a completed unlimited drive-rating run and unlocks once the saved
 * count reaches a configured threshold. On each race finish it asks the hero's
 * DriveRatingActorModule for its tier. If the completion flag is set, the achievements save module
 * increments a stored counter, and the returned total is compared with RequiredCompletedUnlimited.
 */
namespace Drasario.GCU3.Achievements
{
    using System;
    using Drasario.GCU3.Game.Save;
    using Drasario.GCU3.Game.DriveRating;
    using Drasario.GCU3.Save;
    using UnityEngine;

    [Serializable]
    internal sealed class UnlimitedModeAchievementParameters : AchievementParameter
    {
        #region Properties

        internal int RequiredCompletedUnlimited { get { return _requiredCompletedUnlimited; } }

        #endregion

        #region Serialized Fields

        /// <summary>
        /// Defaults to 10 unless a serialized value overrides it.
        /// </summary>
        [SerializeField]
        private int _requiredCompletedUnlimited = 10;

        #endregion
    }

    /// <summary>
    /// <see cref="IAchievementAgent"/> implementation.<br/>
    /// The player has completed the unlimited ranking a set number of times.
    /// </summary>
    internal sealed class UnlimitedModeAchievement : IRaceAchievementAgent
    {
        #region Private Fields

        private UnlimitedModeAchievementParameters _unlimitedModeAchievementParameters;

        #endregion

        #region Constructors

        public UnlimitedModeAchievement(UnlimitedModeAchievementParameters achievementParameter) : base(achievementParameter)
        {
            _unlimitedModeAchievementParameters = achievementParameter;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Being async void, the race-finish hook returns before the save answers. The comparison
        /// runs once the save returns the new total.
        /// </summary>
        private async void IncrementCounter()
        {
            // The counter is kept by the save module, not by this object. With the default of 10,
            // totals 1 to 9 do nothing, and 10 or more request the unlock.
            int achievementSaveCounter = await GCU3SaveStrategy.Instance.GetModule<GCU3AchievementsSaveModule>().IncreaseFullUnlimitedScoreCount();
            if (achievementSaveCounter >= _unlimitedModeAchievementParameters.RequiredCompletedUnlimited)
            {
                UnlockAchievement();
            }
        }

        #endregion

        #region IDisposable

        public override void Dispose()
        {
            _unlimitedModeAchievementParameters = null;

            base.Dispose();
        }

        #endregion

        #region IRacerAchievementAgent

        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);

            if (!HeroRacer.VehicleActor.TryGetFirstModule(out DriveRatingActorModule driveRatingActorModule))
            {
                return;
            }

            // Only the completion flag is used; the two tier outputs are discarded.
            driveRatingActorModule.ComputeTier(out int unused, out float unused2, out bool isCompleteInfinity);

            if (isCompleteInfinity)
            {
                IncrementCounter();
            }
        }

        #endregion
    }
}
