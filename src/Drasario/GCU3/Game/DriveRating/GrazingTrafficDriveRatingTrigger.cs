/*
 * Counts grazing events against traffic as a combo and awards points that depend on the combo
 * length. AreConditionsMet reads this vehicle's grazing context from the
 * GrazingContextExportSystem in the main ECS world and fires on the rising edge of an activatable
 * grazing zone, raising the count that ComputeDriveRatingPoints prices. Each update clears the
 * combo when any active trigger holds negative points. Initialize must run before updates, since
 * it fetches the world and system handle that AreConditionsMet reads through.
 */
using Drasario.DOTS;
using Drasario.GCU3.Dynamics.System;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [RegisterDriveRatingTrigger(typeof(GrazingTrafficDriveRatingTriggerSettings), typeof(GrazingTrafficDriveRatingTrigger))]
    public sealed class GrazingTrafficDriveRatingTrigger : IDriveRatingTrigger<GrazingTrafficDriveRatingTriggerSettings, GrazingTrafficDriveRatingTriggerData>, IGrazingTrafficDriveRatingTrigger
    {
        #region FIELDS

        private CarDynamics _dynamics;
        private World _world;
        private SystemHandle _handle;

        #endregion

        #region PROPERTIES
        public int GrazingCount => _grazingCount;
        /// <summary>
        /// Combo length: raised once per grazing activation and reset to 0 by Reset or by any
        /// active trigger going negative.
        /// </summary>
        private int _grazingCount = 0;
        #endregion
        #region CONSTRUCTORS

        public GrazingTrafficDriveRatingTrigger(
            GrazingTrafficDriveRatingTriggerSettings settings,
            GrazingTrafficDriveRatingTriggerData data,
            IVehicleActor actor,
            DriveRatingActorModule owner)
            : base(settings, data, actor, owner)
        { }

        /// <summary>
        /// Starts true so a zone already activatable on the first read is not counted; a rising
        /// edge from false is required.
        /// </summary>
        private bool _wasActivated = true;

        #endregion

        #region API

        public override void Dispose()
        {
            _dynamics = null;
            _world = null;
            base.Dispose();
        }

        public override void Reset()
        {
            _grazingCount = 0;
            _wasActivated = true;
            base.Reset();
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


        public override bool TryUpdateTrigger(float deltaTime, out float points, int modifier = 0)
        {
            // No trigger is skipped, so a negative CumulatedPoints anywhere in the active set ends
            // the combo.
            foreach (var item in Owner.ActiveTriggers)
            {
                if (item.CumulatedPoints < 0)
                {
                    _grazingCount = 0;
                }
            }
            return base.TryUpdateTrigger(deltaTime, out points, modifier);
        }

        #endregion

        #region PRIVATE
        protected override string GetAlternativeDisplayName()
        {
            if (Settings.MinComboBeforeDisplay > _grazingCount)
                return Settings.DisplayName;

            return Settings.DisplayName + " " + Settings.DisplayNameExtension.Replace("%%count%%",_grazingCount.ToString());
        }
        protected override float ComputeDriveRatingPoints(float deltaTime)
        {

            // Points depend only on the combo count, not on deltaTime.
            return Data.ComputeDriveRatingPoints(_grazingCount);
        }
        
        protected override bool AreConditionsMet()
        {
            ref var system = ref _world.Unmanaged.GetUnsafeSystemRef<GrazingContextExportSystem>(_handle);

            // With no dynamics, or no context for this entity on this read, the edge state is left
            // untouched and nothing is reported.
            if (_dynamics == null || !system.TryReadGrazingContextInfos(_dynamics.EntityECS, out var grazingContextInfos, true))
            {
                return false;
            }

            bool currentGrazingZoneIsActivatable = grazingContextInfos.NativeContext.IsActivatable()
                                    && !grazingContextInfos.IsTheVehicleCollidingTheParentOfGrazingZone;

            // Trace: read 1 activatable with _wasActivated false fires and sets it true; read 2,
            // still activatable, does not fire; read 3, not activatable, clears it; read 4,
            // activatable, fires again.
            bool areConditionsMet = !_wasActivated && currentGrazingZoneIsActivatable;

            // Passes the context's number of grazed vehicles to the base on every successful read,
            // whether or not the condition fires.
            SetCumulatedTriggerCount(grazingContextInfos.NumberOfGrazedVehicles);
            
            // Contact with the zone's parent vehicle forces _wasActivated true, so when the
            // contact ends while the zone is still activatable no count follows; the zone must
            // first become non-activatable.
            if (grazingContextInfos.IsTheVehicleCollidingTheParentOfGrazingZone)
            {
                _wasActivated = true;
            }
            else
            {
                _wasActivated = currentGrazingZoneIsActivatable;
            }

            if (areConditionsMet)
            {
                _grazingCount++;
            }
            return areConditionsMet;
        }
        #endregion
    }
}
