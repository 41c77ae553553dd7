/*
 * Reports a vehicle's total distance: a starting distance read once at setup plus the distance the
 * dynamics have covered since then.
 */
using Drasario.GCU3.Actor;
using Drasario.Game.Actor;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(TotalDistanceSensorAsset), typeof(TotalDistanceSensor))]
    public sealed class TotalDistanceSensor : IVehicleDynamicsSensor<TotalDistanceSensorAsset>
    {
        #region Members
        private float _initialDistance;
        #endregion

        #region Methods
        
        /// <summary>
        /// If the actor has no data module, the initial distance keeps its default of 0, so only
        /// the distance driven is reported.
        /// </summary>
        public override void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            base.Setup(sensorAsset, actor);
            
            // Récupérer la distance initiale depuis le GCU3VehicleActorDataModule
            if (actor.TryGetFirstModule<GCU3VehicleActorDataModule>(out var dataModule))
            {
                _initialDistance = dataModule.InitialDistance;
            }
        }
        
        public override float RetrieveValue()
        {
            // Reports 0 when no dynamics are available, for example after Dispose has cleared the
            // module.
            if (VehicleDynamics == null || VehicleDynamics.Dynamics == null)
            {
                return 0f;
            }
            
            // Distance totale = distance initiale + distance parcourue
            return _initialDistance + VehicleDynamics.Dynamics.Distance;
        }
        #endregion
    }
}
