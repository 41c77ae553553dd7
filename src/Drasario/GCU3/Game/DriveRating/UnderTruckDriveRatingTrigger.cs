/*
 * Activates when the vehicle's crossed-a-grazing-zone flag turns from false to true, as reported
 * by the ECS GrazingContextExportSystem in the main DOTS world. It then waits Data.Cooldown
 * seconds before it can count again. Initialize caches the car dynamics, the world and the system
 * handle. AreConditionsMet reads the grazing info for the vehicle's entity and detects that edge.
 * TryUpdateTrigger ticks the cooldown down before the base update.
 */
using UnityEngine;

using Unity.Entities;

using Drasario.Racing.Actor.VehicleActor;
using Drasario.DOTS;
using Drasario.Vehicle;
using Drasario.GCU3.Dynamics.System;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(UnderTruckDriveRatingTriggerSettings), typeof(UnderTruckDriveRatingTrigger))]
    public sealed class UnderTruckDriveRatingTrigger : IDriveRatingTrigger<UnderTruckDriveRatingTriggerSettings, UnderTruckDriveRatingTriggerData>, IUnderTruckDriveRatingTrigger
    {
        #region Vars

        private CarDynamics _dynamics = null;
        private World _world;
        private SystemHandle _handle;

        private float _cooldown = 0.0f;
        /// <summary>
        /// Starts true, so a flag already set on the first reading does not count; a false reading
        /// has to come first.
        /// </summary>
        private bool _wasActivated = true;

        #endregion
        
        #region Constructor

        public UnderTruckDriveRatingTrigger(
            UnderTruckDriveRatingTriggerSettings settings, UnderTruckDriveRatingTriggerData data,
            IVehicleActor actor, DriveRatingActorModule owner) : base(settings, data, actor, owner) { }
        #endregion

        #region Lifecycle

        public override void Dispose()
        {
            _dynamics = null;
            _world = null;
            _handle = default;
            base.Dispose();
        }

        public override void Initialize()
        {
            base.Initialize();

            if (Actor.DynamicsModule != null)
            {
                _dynamics = Actor.DynamicsModule.Dynamics as CarDynamics;
            }

            _world = CommonDOTSManager.Instance.GetMainWorld();
            _handle = _world.GetExistingSystem<GrazingContextExportSystem>();
        }
        #endregion

        #region IDriveRating Overrides
        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            if (_cooldown > 0)
            {
                _cooldown -= deltaTime;
                _cooldown = Mathf.Max(_cooldown, 0.0f);
            }

            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }

        protected override bool AreConditionsMet()
        {
            // Takes a reference to the unmanaged system on each call, using the handle cached in
            // Initialize.
            ref var grazingExportSystem = ref _world.Unmanaged.GetUnsafeSystemRef<GrazingContextExportSystem>(_handle);
            
            // With no dynamics or no grazing info, it returns false without touching the edge
            // state.
            if (_dynamics == null 
                || grazingExportSystem.TryReadGrazingContextInfos(_dynamics.EntityECS, out GrazingContextInfos grazingContext) == false)
            {
                return false;
            }
            
            bool trigger = !_wasActivated && grazingContext.HasTheVehicleCrossedAGrazingZone;
            // The edge state updates even during the cooldown, so a crossing that starts then is
            // not counted after it ends.
            _wasActivated = grazingContext.HasTheVehicleCrossedAGrazingZone;

            // Les conditions de classements pour le Drive Rating sont remplis, on applique le cooldown
            
            if(trigger && _cooldown <= 0)
            {
                _cooldown = Data.Cooldown;
                return true;
            }
            else
            {
                return false;
            }
            
        }
        #endregion
    }
}
