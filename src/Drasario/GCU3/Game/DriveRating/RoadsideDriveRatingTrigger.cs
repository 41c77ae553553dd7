/*
 * Activates while enough wheels are on the roadside and the car is moving fast enough. Initialize
 * caches the car dynamics, its wheel count and the minimum speed in m/s. On each call,
 * AreConditionsMet counts the wheels flagged on the roadside and compares both values with the
 * data's thresholds.
 */
using UnityEngine;

using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;


namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(RoadsideDriveRatingTriggerSettings), typeof(RoadsideDriveRatingTrigger))]
    public sealed class RoadsideDriveRatingTrigger : IDriveRatingTrigger<RoadsideDriveRatingTriggerSettings, RoadsideDriveRatingTriggerData>
    {
        #region Vars
        private CarDynamics _dynamics = null;
        /// <summary>
        /// Stays 0 when the actor has no dynamics module, which leaves the wheel loop empty.
        /// </summary>
        private int _wheelCount = 0;
        private float _minimalVelocityInMs;

        #endregion

        #region Constructor

        public RoadsideDriveRatingTrigger(
            RoadsideDriveRatingTriggerSettings settings, RoadsideDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner) : base(settings, data, actor, owner) { }
        #endregion

        #region Lifecycle

        public override void Dispose()
        {
            _dynamics = null;
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();

            if (Actor.DynamicsModule != null)
            {
                _dynamics = Actor.DynamicsModule.Dynamics as CarDynamics;
                _wheelCount = _dynamics.GetWheelsCount();
            }
            
            // Converted once here, so each frame compares it directly with LongitudinalVelocity.
            _minimalVelocityInMs = Data.MinimalSpeed.ToMs();
        }
        #endregion

        #region IDriveRatingTrigger Overrides
        protected override bool AreConditionsMet()
        {
            int roadsideCount = 0;
            
            for (int i = 0; i < _wheelCount; ++i)
            {
                if (_dynamics.IsNativeWheelOnRoadSide(i))
                {
                    roadsideCount++;
                }
            }

            // Example: 4 wheels with 3 on the roadside, RoadsideWheelCount 3 and speed at or above
            // the minimum gives active; with 2 roadside wheels it is not.
            return roadsideCount >= this.Data.RoadsideWheelCount
                    && _dynamics.LongitudinalVelocity >= _minimalVelocityInMs;
        }
        #endregion
    }
}
