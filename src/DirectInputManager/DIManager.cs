/*
 * Keeps the managed view of DirectInput devices on top of the native library, with all shared
 * state keyed by the instance GUID string. EnumerateDevices replaces the array of found devices
 * and raises added or removed events by comparing GUIDs with the previous array. Attach turns a
 * found device into an active one with an empty set of enabled effects. Poll reads an active
 * device's state and forwards it only when it changed. The force feedback update calls reach the
 * native side only for effects recorded as enabled, and a device dropping out of the enumeration
 * loses its active entry and its effects together.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectInputManager
{
    /// <summary>
    /// The managed side of DirectInput: the devices found, the ones attached (each reporting its
    /// state and removal), and their force feedback effects. It speaks to the devices through the
    /// native DirectInput library (Native); a call that the library refuses reports false.
    /// </summary>
    public static class DIManager
    {
        /// <summary>
        /// Starts empty rather than null, so the first EnumerateDevices can walk it and treat every
        /// found device as new.
        /// </summary>
        private static DeviceInfo[] _devices = new DeviceInfo[0];
        /// <summary>
        /// Attach adds a GUID to this dictionary and to _enabledEffects together, and
        /// EnumerateDevices removes it from both when the device disappears.
        /// </summary>
        private static readonly Dictionary<string, ActiveDeviceInfo> _activeDevices = new Dictionary<string, ActiveDeviceInfo>();
        private static readonly Dictionary<string, HashSet<FFBEffects>> _enabledEffects = new Dictionary<string, HashSet<FFBEffects>>();

        public static bool isInitialized { get; private set; }

        /// <summary>The devices the last enumeration found.</summary>
        public static DeviceInfo[] devices => _devices;

        /// <summary>The attached devices, by instance GUID.</summary>
        public static Dictionary<string, ActiveDeviceInfo> activeDevices => _activeDevices;

        public static event deviceInfoEvent OnDeviceAdded;
        public static event deviceInfoEvent OnDeviceRemoved;

        public static bool Initialize()
        {
            // Once the native start succeeds, later calls return true without starting again. A
            // failed start leaves the flag false, so the next call tries again.
            if (!isInitialized)
            {
                isInitialized = Native.StartDirectInput() == Native.S_OK;
            }
            return isInitialized;
        }

        /// <summary>
        /// Finds the connected devices; each one not seen before is announced by OnDeviceAdded and
        /// each one gone by OnDeviceRemoved.
        /// </summary>
        public static DeviceInfo[] EnumerateDevices()
        {
            var found = new DeviceInfo[0];
            // A failed enumeration or a count of zero leaves found empty, which makes every
            // previously found device count as removed below.
            if (Native.EnumerateDevices(out int deviceCount) == Native.S_OK && deviceCount > 0)
            {
                System.IntPtr infos = Native.GetDeviceInfos(out int arraySize);
                found = new DeviceInfo[arraySize];
                // The native array is read one struct at a time, stepping through memory by the
                // marshalled size of DeviceInfo.
                int stride = Marshal.SizeOf<DeviceInfo>();
                for (int i = 0; i < arraySize; i++)
                {
                    found[i] = Marshal.PtrToStructure<DeviceInfo>(infos + i * stride);
                }
            }
            // _devices is replaced before any event fires, so a handler reading devices already
            // sees the new list.
            var before = _devices;
            _devices = found;
            foreach (var device in before)
            {
                if (System.Array.FindIndex(found, d => d.guidInstance == device.guidInstance) < 0)
                {
                    // An attached device that disappeared first gets DeviceRemoved on its active
                    // entry, then loses its active entry and its enabled effects, and only then is
                    // OnDeviceRemoved raised.
                    if (_activeDevices.TryGetValue(device.guidInstance, out var active))
                    {
                        active.DeviceRemoved(device);
                        _activeDevices.Remove(device.guidInstance);
                        _enabledEffects.Remove(device.guidInstance);
                    }
                    OnDeviceRemoved?.Invoke(device);
                }
            }
            foreach (var device in found)
            {
                // Example: before holds A and B, and found holds B and C. A is reported removed
                // above, C is announced here, and B raises nothing.
                if (System.Array.FindIndex(before, d => d.guidInstance == device.guidInstance) < 0)
                {
                    OnDeviceAdded?.Invoke(device);
                }
            }
            return _devices;
        }

        /// <summary>
        /// Attaches a found device so it reports its state; true when it is (or already was).
        /// </summary>
        public static bool Attach(string guidInstance)
        {
            if (string.IsNullOrEmpty(guidInstance))
            {
                return false;
            }
            // Attaching twice is not an error: a GUID that is already active returns true without
            // creating another native device.
            if (_activeDevices.ContainsKey(guidInstance))
            {
                return true;
            }
            // Only a GUID from the last enumeration can be attached, and the native device must be
            // created successfully before either dictionary gets an entry.
            int index = System.Array.FindIndex(_devices, d => d.guidInstance == guidInstance);
            if (index < 0 || Native.CreateDevice(guidInstance) != Native.S_OK)
            {
                return false;
            }
            _activeDevices.Add(guidInstance, new ActiveDeviceInfo { deviceInfo = _devices[index] });
            _enabledEffects[guidInstance] = new HashSet<FFBEffects>();
            return true;
        }

        public static bool Attach(DeviceInfo device)
        {
            return Attach(device.guidInstance);
        }

        /// <summary>
        /// Reads an attached device's state and reports it when it changed; false when it is not
        /// attached or can't be read.
        /// </summary>
        public static bool Poll(string guidInstance)
        {
            if (guidInstance == null || !_activeDevices.TryGetValue(guidInstance, out var active))
            {
                return false;
            }
            if (Native.GetDeviceState(guidInstance, out FlatJoyState2 state) != Native.S_OK)
            {
                return false;
            }
            // A change is detected by comparing the state's hash with the one stored on the active
            // entry. DeviceStateChange fires only when they differ, and the new hash is stored
            // first.
            int stateHash = state.GetHashCode();
            if (stateHash != active.stateHash)
            {
                active.stateHash = stateHash;
                active.DeviceStateChange(active.deviceInfo, state);
            }
            return true;
        }

        public static bool EnableFFBEffect(string guidInstance, FFBEffects effect)
        {
            if (guidInstance == null || !_enabledEffects.TryGetValue(guidInstance, out var effects))
            {
                return false;
            }
            // The effect joins the enabled set only after the native call succeeds, and that
            // membership is what lets the matching Update method reach the native side.
            if (Native.EnableFFBEffect(guidInstance, effect) != Native.S_OK)
            {
                return false;
            }
            effects.Add(effect);
            return true;
        }

        public static bool EnableFFBEffect(DeviceInfo device, FFBEffects effect)
        {
            return EnableFFBEffect(device.guidInstance, effect);
        }

        public static bool DestroyFFBEffect(string guidInstance, FFBEffects effect)
        {
            // The && chain stops at the first false, so a device that is not attached, or an
            // effect that is not enabled, never reaches the native destroy. The effect leaves the
            // enabled set before the native call runs.
            return guidInstance != null && _enabledEffects.TryGetValue(guidInstance, out var effects) && effects.Remove(effect)
                   && Native.DestroyFFBEffect(guidInstance, effect) == Native.S_OK;
        }

        public static bool DestroyFFBEffect(DeviceInfo device, FFBEffects effect)
        {
            return DestroyFFBEffect(device.guidInstance, effect);
        }

        /// <summary>
        /// Each Update method calls the native side only when its effect type is in the device's
        /// enabled set. Otherwise it returns false without any native call.
        /// </summary>
        public static bool UpdateConstantForceSimple(string guidInstance, int magnitude, bool enable = true)
        {
            return IsEnabled(guidInstance, FFBEffects.ConstantForce) && Native.UpdateConstantForceSimple(guidInstance, magnitude, enable) == Native.S_OK;
        }

        public static bool UpdateFrictionSimple(string guidInstance, int magnitude, bool enable = true)
        {
            return IsEnabled(guidInstance, FFBEffects.Friction) && Native.UpdateFrictionSimple(guidInstance, magnitude, enable) == Native.S_OK;
        }

        public static bool UpdateSpringSimple(string guidInstance, int magnitude, uint saturation, bool enable = true)
        {
            return IsEnabled(guidInstance, FFBEffects.Spring) && Native.UpdateSpringSimple(guidInstance, magnitude, saturation, enable) == Native.S_OK;
        }

        private static bool IsEnabled(string guidInstance, FFBEffects effect)
        {
            return guidInstance != null && _enabledEffects.TryGetValue(guidInstance, out var effects) && effects.Contains(effect);
        }
    }
}
