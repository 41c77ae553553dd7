/*
 * Abstract base for sensors that read a vehicle's dynamics module. Setup stores the actor's
 * dynamics module and the typed asset, and subclasses compute RetrieveValue from them.
 */
using Drasario.Game.Actor;
using Drasario.Racing.Actor;
using VehicleActor = Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.Sensors
{
    public abstract class IVehicleDynamicsSensor<t_asset> : ISensor where t_asset : ISensorAsset
    {
        #region Properties
        
        protected VehicleActor.IVehicleActorDynamicsModule VehicleDynamics => _vehicleDynamics;
        protected t_asset SensorAsset => _sensorAsset;
        
        #endregion 
        
        #region Members
        
        private VehicleActor.IVehicleActorDynamicsModule _vehicleDynamics;
        private t_asset _sensorAsset;
        
        #endregion
        
        #region Methods
        
        public virtual void Dispose()
        {
            _vehicleDynamics = null;
        }

        public virtual void Setup(ISensorAsset sensorAsset, IActor actor)
        {
            // The cast throws when the actor is not a vehicle actor, so these sensors only work on
            // vehicles.
            _vehicleDynamics = ((VehicleActor.IVehicleActor)actor).DynamicsModule;
            // Subclasses read SensorAsset in their own Setup, so they must call this base first.
            _sensorAsset = (t_asset)sensorAsset;
        }

        public abstract float RetrieveValue();
        #endregion
    }
}
