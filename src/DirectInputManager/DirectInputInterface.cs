using System;
using System.Runtime.InteropServices;

namespace DirectInputManager
{
    /// <summary>
    /// Capability flags combine bitwise, so every member must stay a distinct power of two.
    /// </summary>
    [Flags]
    public enum dwFlags
    {
        DIDC_ALIAS = 65536,      // Device is an alias to another device.
        DIDC_ATTACHED = 1,       // Device is attached.
        DIDC_DEADBAND = 16384,   // Supports setting the deadband.
        DIDC_EMULATED = 4,       // Device is emulated.
        DIDC_FORCEFEEDBACK = 256,     // Device supports force feedback.
        DIDC_FFFADE = 1024,           // Supports setting the overall fade.
        DIDC_FFATTACK = 512,          // Supports setting the attack level and time.
        DIDC_HIDDEN = 262144,    // Device is hidden.
        DIDC_PHANTOM = 131072,   // Device is a phantom device.
        DIDC_POLLEDDATAFORMAT = 8,    // This device requires polling to get data.
        DIDC_POLLEDDEVICE = 2,        // Device requires polling.
        DIDC_POSNEGCOEFFICIENTS = 4096,   // Supports separate positive and negative coefficients for conditions.
        DIDC_POSNEGSATURATION = 8192,     // Supports separate positive and negative saturation levels for conditions.
        DIDC_SATURATION = 2048,       // Supports setting the saturation levels.
        DIDC_STARTDELAY = 32768,

    }

    /// <summary>
    /// Sequential Ansi layout with LPStr strings; the field order must match the native struct
    /// exactly, or marshalled fields shift.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    [Serializable]
    public struct DeviceInfo
    {
        public uint deviceType;
        [MarshalAs(UnmanagedType.LPStr)]
        public string guidInstance;
        [MarshalAs(UnmanagedType.LPStr)]
        public string guidProduct;
        [MarshalAs(UnmanagedType.LPStr)]
        public string instanceName;
        [MarshalAs(UnmanagedType.LPStr)]
        public string productName;
        /// <summary>
        /// A plain bool marshals as a 4-byte value by default, which the native side must match.
        /// </summary>
        public bool FFBCapable;
    }

    /// <summary>
    /// Field order and types are part of the native layout; reordering them breaks marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DICondition
    {
        // Specifies the offset of the force as a signed value, from -10,000 to 10,000. 
        public int offset;

        // Specifies the positive coefficient  as a signed value. 
        public int positiveCoefficient;

        // Specifies the negative coefficient  as a signed value. 
        public int negativeCoefficient;

        // Specifies the maximum force output in the positive direction as an unsigned value, from 0 to 10,000. 
        public uint positiveSaturation;

        // Specifies the maximum force output in the negative direction as an unsigned value, from 0 to 10,000. 
        public uint negativeSaturation;

        // Specifies the region around the Offset value where the condition is inactive, as an unsigned value, from 0 to 10,000. 
        public uint deadband;
    }

    /// <summary>
    /// Raised with the device's marshalled info.
    /// </summary>
    public delegate void deviceInfoEvent(DeviceInfo device);
    /// <summary>
    /// Carries the device together with its latest joystick state.
    /// </summary>
    public delegate void deviceStateEvent(DeviceInfo device, FlatJoyState2 state);
}
