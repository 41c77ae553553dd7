/*
 * Activates on a frame where the vehicle's race ranking number drops, meaning it gains a place,
 * then ignores further gains until Data.Cooldown seconds pass. TryUpdateTrigger ticks the cooldown
 * down before running the base update. AreConditionsMet stores the rank on each call it receives.
 */
using UnityEngine;

using Drasario.Racing.Actor.VehicleActor;


namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(OvertakingDriveRatingTriggerSettings), typeof(OvertakingDriveRatingTrigger))]
    public sealed class OvertakingDriveRatingTrigger : IDriveRatingTrigger<OvertakingDriveRatingTriggerSettings, OvertakingDriveRatingTriggerData>
    {
        private float _cooldown = 0.0f;
        /// <summary>
        /// -1 makes the first comparison false for any non-negative rank, so no overtake counts on
        /// the first frame.
        /// </summary>
        private int _lastFrameRank = -1;
        
        #region Constructor

        public OvertakingDriveRatingTrigger(
            OvertakingDriveRatingTriggerSettings settings, OvertakingDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner) : base(settings, data, actor, owner) { }
        #endregion

        #region IDriveRating Overrides
        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            if (_cooldown > 0)
            {
                _cooldown -= deltaTime;
                // Clamped so an overshooting frame leaves the cooldown at 0, not negative.
                _cooldown = Mathf.Max(_cooldown, 0.0f);
            }

            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }

        protected override bool AreConditionsMet()
        {
            int lastFrameRank = _lastFrameRank;
            int currentRank = this.Actor.RaceModule.RaceRanking;
            // Stored even during the cooldown, so places gained then are not counted after it
            // ends.
            _lastFrameRank = currentRank;

            if (_cooldown <= 0 && currentRank < lastFrameRank)
            {
                _cooldown = Data.Cooldown;
                return true;
            }
            
            return false;
        }
        #endregion
    }
}
