/*
 * Activates while the vehicle's velocity sensor reads at or above a threshold set once in
 * Initialize. The threshold is Data.Percentage of the vehicle's top velocity at its current level.
 * That top velocity comes from interpolating the straight-line motion data of the two level
 * entries around the level, converted to km/h. Without a matching sensor, the sensor stays null;
 * without a dynamics module, the threshold stays unset. In either case the trigger never
 * activates.
 */
using UnityEngine;

using Drasario.Racing.Actor.VehicleActor;
using Drasario.Common;
using Drasario.Vehicle;
using Drasario.GCU3.Sensors;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(MaxVelocityDriveRatingTriggerSettings), typeof(MaxVelocityDriveRatingTrigger))]
    public sealed class MaxVelocityDriveRatingTrigger : IDriveRatingTrigger<MaxVelocityDriveRatingTriggerSettings, MaxVelocityDriveRatingTriggerData>
    {
        private ISensor _sensor = null;
        /// <summary>
        /// -1 marks that no threshold has been computed; AreConditionsMet treats any value at or
        /// below 0 as inactive.
        /// </summary>
        private float _velocityThreshold = -1.0f;

        #region Constructor

        public MaxVelocityDriveRatingTrigger(
            MaxVelocityDriveRatingTriggerSettings settings, MaxVelocityDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner) : base(settings, data, actor, owner) { }
        #endregion

        #region Lifecycle

        public override void Dispose()
        {
            _sensor = null;
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();

            // Sensor

            if (Actor.TryGetFirstModule<SensorsActorModule>(out SensorsActorModule sensorsActorModule))
            {
                _sensor = sensorsActorModule.RetrieveSensor(Data.VelocitySensorAsset);
            }

            if (Actor.DynamicsModule != null)
            {
                Drasario.Vehicle.Dynamics dynamics = Actor.DynamicsModule.Dynamics;
                DynamicsData dynamicsData = dynamics.DynamicsData;
                DynamicSettings dynamicSettings = dynamics.DynamicSettings;
                LinearMotionParamsDataContainer linearMotionParamsDataContainer = dynamicsData.LinearMotionParamsDataContainer;
                float level = dynamicSettings.Level;
                // Splits the level into the two surrounding data indices and a blend ratio between
                // them.
                linearMotionParamsDataContainer.ComputeIndexAndRatio(level, out int levelMinIndex, out int levelMaxIndex, out float levelRatio);
                LinearMotionParamsData minLinearMotionParamsData = linearMotionParamsDataContainer.GeParamsData(levelMinIndex);
                // The last straight-line entry is read as the top velocity for the level.
                float minLevelMaxVelocity = minLinearMotionParamsData.StraightLineMotionDatas[minLinearMotionParamsData.StraightLineMotionDatas.Count-1].LongitudinalVelocity;
                float maxLevelMaxVelocity = linearMotionParamsDataContainer.GeParamsData(levelMaxIndex).StraightLineMotionDatas[minLinearMotionParamsData.StraightLineMotionDatas.Count-1].LongitudinalVelocity;
                // Example: top velocities 50 and 60 m/s with ratio 0.5 lerp to 55 m/s, then
                // Constants.MpsToKmph converts that; with Percentage 0.95 the threshold is 0.95 of
                // the result.
                float maxVelocity = Constants.MpsToKmph * Mathf.Lerp(minLevelMaxVelocity, maxLevelMaxVelocity, levelRatio);
                this._velocityThreshold = maxVelocity * this.Data.Percentage;
            }
        }
        #endregion

        #region IDriveRatingTrigger Overrides
        protected override bool AreConditionsMet()
        {
            if (_sensor == null || _velocityThreshold <= 0)
            {
                return false;
            }
            
            return _sensor.RetrieveValue() >= _velocityThreshold;
        }
        #endregion
    }
}
