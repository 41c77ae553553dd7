/*
 * Unlocks an achievement the first time the hero vehicle's longitudinal speed goes strictly above
 * the required km/h during a race. OnRaceStarted and OnRaceFinished toggle _isInRace, and
 * HasUpdate is true only in a race before the peak is reached. _hasReachPeakVelocity is never
 * reset here, so after one success HasUpdate stays false in later races.
 */
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Achievements
{
    internal sealed class PeakVelocityAchievement : IRaceAchievementAgent, IUpdatableAchievementAgent
    {
        private PeakVelocityAchievementParameters _peakVelocityAchievementParameters;
        private bool _isInRace;
        private bool _hasReachPeakVelocity;
        public bool HasUpdate => _isInRace && !_hasReachPeakVelocity;
        
        internal PeakVelocityAchievement(PeakVelocityAchievementParameters parameters) : base(parameters)
        {
            _peakVelocityAchievementParameters = parameters;
        }
        
        public override void Dispose()
        {
            _peakVelocityAchievementParameters = null;
            base.Dispose();
        }

        /// <summary>
        /// The comparison is strict: exactly the default 400 km/h does not qualify, while 400.1
        /// does. A missing actor, or one that is not a VehicleActor, is skipped.
        /// </summary>
        public void OnUpdate(float deltaTime)
        {
            VehicleActor vehicleActor = HeroRacer.VehicleActor as VehicleActor;
            if (vehicleActor != null && vehicleActor.GetLongitudinalVelocityInKmph() > _peakVelocityAchievementParameters.RequiredVelocityInKmH)
            {
                UnlockAchievement();
                _hasReachPeakVelocity = true;
            }
        }

        protected override void OnRaceStarted()
        {
            base.OnRaceStarted();
            _isInRace = true;
        }

        protected override void OnRaceFinished(bool gaveUp)
        {
            base.OnRaceFinished(gaveUp);
            _isInRace = false;
        }
    }
}
