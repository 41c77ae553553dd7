using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    /// <summary>
    /// Despite its name, this reports Dynamics.ElapsedTime, the same value as ElapsedTimeSensor.
    /// </summary>
    [RegisterForAsset(typeof(DistanceSensorAsset), typeof(DistanceSensor))]
    public sealed class DistanceSensor : IVehicleDynamicsSensor<DistanceSensorAsset>
    {
        #region Methods

        public override float RetrieveValue()
        {
            if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
                return 0;

            return VehicleDynamics.Dynamics.ElapsedTime;
        }

        #endregion
    }
}
