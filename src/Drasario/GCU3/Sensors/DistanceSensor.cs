using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    /// <summary>
    /// Reads the distance travelled from the vehicle dynamics, or 0 when no vehicle is bound.
    /// </summary>
    [RegisterForAsset(typeof(DistanceSensorAsset), typeof(DistanceSensor))]
    public sealed class DistanceSensor : IVehicleDynamicsSensor<DistanceSensorAsset>
    {
        #region Methods

        public override float RetrieveValue()
        {
            if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
                return 0;

            return VehicleDynamics.Dynamics.Distance;
        }

        #endregion
    }
}
