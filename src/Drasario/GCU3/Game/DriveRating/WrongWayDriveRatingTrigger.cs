/*
 * Activates once the racing-line cache has reported the vehicle on the wrong way for
 * DelayBeforeActivationInS seconds in a row. Initialize keeps the vehicle's ECS entity and the
 * managed RacingLineDataCacheSystem from the main DOTS world. AreConditionsMet reads the oldest
 * cached frame for that entity and grows or clears a timer.
 */
using Drasario.DOTS;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(WrongWayDriveRatingTriggerSettings), typeof(WrongWayDriveRatingTrigger))]
    public sealed class WrongWayDriveRatingTrigger : IDriveRatingTrigger<WrongWayDriveRatingTriggerSettings, WrongWayDriveRatingTriggerData>
    {
        private RacingLineDataCacheSystem _racingLineDataCacheSystem = null;
        /// <summary>
        /// Not cleared by Reset, so once the delay is reached the trigger stays active until a
        /// right-way reading zeroes it.
        /// </summary>
        private float _timer = 0;
        private Entity _dynamicsEntity = Entity.Null;
        
        #region Constructor
        public WrongWayDriveRatingTrigger(
            WrongWayDriveRatingTriggerSettings settings, IDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner) : base(settings, data, actor, owner) { }
        #endregion
        
        #region Lifecycle

        public override void Initialize()
        {
            base.Initialize();
            
            var dynamics = Actor.DynamicsModule.Dynamics;

            _dynamicsEntity = dynamics.EntityECS;
            
            var world = CommonDOTSManager.Instance.GetMainWorld();
            
            _racingLineDataCacheSystem = world.GetExistingSystemManaged<RacingLineDataCacheSystem>();
        }
        #endregion

        #region IDriveRatingTrigger Overrides

        protected override bool AreConditionsMet()
        {
            // Get delayed status
            
            RacingLineDataCacheSystem.RacingLineUserData racingLineUserData = new RacingLineDataCacheSystem.RacingLineUserData();
            
            // Without cached data it returns false and leaves the timer as it is.
            if (!_racingLineDataCacheSystem.TryGetOldestFrameRacingLineUserData(_dynamicsEntity, out racingLineUserData)) return false;

            if (racingLineUserData.isOnWrongWay)
            {
                // Uses Time.deltaTime because AreConditionsMet receives no delta. Example: a 3 s
                // delay at 60 fps needs about 180 wrong-way frames in a row.
                _timer += Time.deltaTime;
            }
            else
            {
                _timer = 0;
            }
            
            return _timer >= Data.DelayBeforeActivationInS;
        }
        #endregion
    }
}
