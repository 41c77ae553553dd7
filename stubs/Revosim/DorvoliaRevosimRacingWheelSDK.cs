// Stand-in for the Revosim racing wheel's SDK (its native library: finding the wheel, its angle and lights, its force
// feedback): not the SDK; no wheel is connected, so GetDevice answers 0 and the calls on a handle do nothing.
using System;

namespace Drasario.Core.Inputs.Dorvolia
{
    public static class DorvoliaRevosimRacingWheelSDK
    {
        public static int GetDevice()
        {
            return 0;
        }

        public static bool Disconnect(IntPtr deviceHandle)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static short GetWheelAngle(IntPtr deviceHandle)
        {
            return 0;
        }

        public static bool SetWheelAngle(IntPtr deviceHandle, short angle)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static bool SetLed(IntPtr deviceHandle, int leds)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static bool ClearAllForce(IntPtr deviceHandle)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static bool ConstantForce(IntPtr deviceHandle, int force)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static bool FrictionForce(IntPtr deviceHandle, int force)
        {
            return deviceHandle != IntPtr.Zero;
        }

        public static bool SpringForce(IntPtr deviceHandle, int force, uint saturation)
        {
            return deviceHandle != IntPtr.Zero;
        }
    }
}
