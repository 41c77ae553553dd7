// Stand-in for the native DirectInput library that the DirectInputManager plug-in calls (DirectInputManager.Native):
// not the library; no device is connected: starting answers S_OK, an enumeration finds no device, and every call on a
// device fails (E_FAIL).
using System;

namespace DirectInputManager
{
    public static class Native
    {
        public const int S_OK = 0;
        public const int E_FAIL = unchecked((int)0x80004005);

        public static int StartDirectInput() => S_OK;

        /// <summary>Looks for the connected devices; their infos are then read with GetDeviceInfos.</summary>
        public static int EnumerateDevices(out int deviceCount)
        {
            deviceCount = 0;
            return S_OK;
        }

        /// <summary>The infos of the devices the last enumeration found, as an array of DeviceInfo.</summary>
        public static IntPtr GetDeviceInfos(out int arraySize)
        {
            arraySize = 0;
            return IntPtr.Zero;
        }

        public static int CreateDevice(string guidInstance) => E_FAIL;

        public static int GetDeviceState(string guidInstance, out FlatJoyState2 deviceState)
        {
            deviceState = default;
            return E_FAIL;
        }

        public static int EnableFFBEffect(string guidInstance, FFBEffects effectType) => E_FAIL;

        public static int DestroyFFBEffect(string guidInstance, FFBEffects effectType) => E_FAIL;

        public static int UpdateConstantForceSimple(string guidInstance, int magnitude, bool enable) => E_FAIL;

        public static int UpdateFrictionSimple(string guidInstance, int magnitude, bool enable) => E_FAIL;

        public static int UpdateSpringSimple(string guidInstance, int magnitude, uint saturation, bool enable) => E_FAIL;
    }
}
