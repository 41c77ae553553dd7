using System;

namespace Drasario.Core.Inputs.Dorvolia
{
    /// <summary>
    /// The Revosim wheel's SDK: finding the wheel, its angle and lights, and its force feedback.
    /// It speaks to the wheel through the maker's native library, which this build has not: no
    /// wheel is ever connected (GetDevice answers 0) and the calls on a handle do nothing.
    /// </summary>
    public static class DorvoliaRevosimRacingWheelSDK
    {
        /// <summary>What GetDevice answers when a wheel is connected.</summary>
        public const int DEVICE_CONNECTED = 1;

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
