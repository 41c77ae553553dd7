/*
 * Reports the elapsed time held by the vehicle dynamics. It falls back to 0 when no vehicle
 * dynamics are bound or present.
 */
using Drasario.Common;
using Drasario.Game.Actor;
using Drasario.GCU3.Racing;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
    [RegisterForAsset(typeof(ElapsedTimeSensorAsset), typeof(ElapsedTimeSensor))]
    public sealed class ElapsedTimeSensor : IVehicleDynamicsSensor<ElapsedTimeSensorAsset>
    {
        #region Methods

        public override float RetrieveValue()
        {
            if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
                return 0;

            // HasDynamics is checked before Dynamics is read.
            return VehicleDynamics.Dynamics.ElapsedTime;
        }

        #endregion
    }
}
