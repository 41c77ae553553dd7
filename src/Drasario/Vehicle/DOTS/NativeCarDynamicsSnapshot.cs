/*
 * Groups the three native dynamics structs of a car into one value, which NativeLinearMotionData
 * reads in pairs to work out changes in time, velocity and distance.
 */
using Drasario.Vehicle;
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeCarDynamicsSnapshot
    {
        public NativeCarDynamics NativeCarDynamics;
        public NativeVehicleDynamics NativeDynamics;
        public NativeVehicleDynamicsInfos NativeDynamicsInfos;

        public NativeCarDynamicsSnapshot(NativeCarDynamics nativeCarDynamics,
            NativeVehicleDynamics nativeDynamics,
            NativeVehicleDynamicsInfos nativeDynamicsInfos)
        {
            this.NativeCarDynamics = nativeCarDynamics;
            this.NativeDynamics = nativeDynamics;
            this.NativeDynamicsInfos = nativeDynamicsInfos;
        }
    }
}
