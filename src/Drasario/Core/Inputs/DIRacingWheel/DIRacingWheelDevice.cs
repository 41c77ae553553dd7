/*
 * Bridges DirectInput racing wheels into Unity's Input System as devices with the
 * FlatJoyState2State layout. At load, Initialize starts the DirectInput manager, enumerates
 * devices and subscribes to additions. It then registers a layout matched by interface name and
 * adds every enumerated device, using its DirectInput instance GUID as the serial. When the Input
 * System builds a device, FinishSetup attaches it and subscribes to its removal and state-change
 * events. OnUpdate polls it on each input update, and each state change is copied into
 * FlatJoyState2State and queued for the device with the matching serial.
 */
namespace Drasario.Core.Inputs.DIRacingWheel
{
    using Drasario.Common;
    using System.Linq;
    using System.Runtime.InteropServices;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.Layouts;
    using UnityEngine.InputSystem.LowLevel;
    using UnityEngine.InputSystem.Utilities;

    [InputControlLayout(displayName = "DI RacingWheel Device", stateType = typeof(FlatJoyState2State))]
    public class DIRacingWheelDevice : InputDevice, IInputUpdateCallbackReceiver, IDIRacingWheelDevice, IRacingWheelDevice
    {
        /// <summary>
        /// Written into every added description and matched by the registered layout; both uses
        /// must agree for this class to be picked.
        /// </summary>
        protected const string _deviceInterface = "DI_RacingWheel";

        /// <summary>
        /// Device most recently made current; cleared when that device is removed.
        /// </summary>
        public static DIRacingWheelDevice current { get; private set; }

        /// <summary>
        /// The serial holds the DirectInput instance GUID, which keys activeDevices and the
        /// state-change lookup.
        /// </summary>
        public string GuidInstance { get { return description.serial; } }

        [RuntimeInitializeOnLoadMethod]
        static void Initialize()
        {
            try
            {
                DirectInputManager.DIManager.Initialize();

                DirectInputManager.DIManager.EnumerateDevices();
                // Subscribed after the initial enumeration; devices present at startup are added
                // by AddAllDIDevicesToIS instead.
                DirectInputManager.DIManager.OnDeviceAdded += DIDeviceAdded;

                GenerateISLayouts();

                AddAllDIDevicesToIS();
            }
            catch (System.DllNotFoundException e)
            {
                // Catches only a missing native library: the exception is logged and the remaining
                // setup steps are skipped.
                UnityEngine.Debug.LogException(e);

                return;
            }
        }

        public static void GenerateISLayouts()
        {
            string dirs_il_name = "DI_RacingWheelLayout";

            InputDeviceMatcher inputDeviceMatcher = new InputDeviceMatcher();
            // Also called for each hot-plugged device from DIDeviceAdded, re-registering the same
            // layout name.
            InputSystem.RegisterLayout<DIRacingWheelDevice>(dirs_il_name, matches: inputDeviceMatcher.WithInterface(_deviceInterface));
        }

        protected override void FinishSetup()
        {
            // Event subscriptions happen only when Attach succeeds; base.FinishSetup runs either
            // way.
            if (DirectInputManager.DIManager.Attach(description.serial))
            {
                // Removing before adding keeps exactly one subscription when setup runs more than
                // once for the same serial.
                DirectInputManager.DIManager.activeDevices[description.serial].OnDeviceRemoved -= DIDeviceRemoved;
                DirectInputManager.DIManager.activeDevices[description.serial].OnDeviceRemoved += DIDeviceRemoved;

                DirectInputManager.DIManager.activeDevices[description.serial].OnDeviceStateChange -= this.DeviceStateChanged;
                DirectInputManager.DIManager.activeDevices[description.serial].OnDeviceStateChange += this.DeviceStateChanged;
            }

            base.FinishSetup();
        }

        public override void MakeCurrent()
        {
            base.MakeCurrent();
            current = this;
        }

        protected override void OnRemoved()
        {
            base.OnRemoved();
            if (current == this)
            {
                current = null;
            }
        }

        public void OnUpdate()
        {
            DirectInputManager.DIManager.Poll(description.serial);
        }

        public static bool AddDIDeviceToIS(DirectInputManager.DeviceInfo device)
        {
            // A device whose serial is already known to the Input System counts as success,
            // without attaching again or adding a duplicate.
            foreach (InputDeviceDescription idd in InputSystem.devices.Select(d => d.description))
            {
                if (idd.serial == device.guidInstance)
                {
                    return true;
                }
            }

            // If Attach fails, no Input System device is created and false is returned.
            if (DirectInputManager.DIManager.Attach(device))
            {
                // Capabilities is a small JSON string such as {"FFBCapable":true}, and a null GUID
                // becomes an empty serial.
                InputSystem.AddDevice(new InputDeviceDescription
                {
                    interfaceName = _deviceInterface,
                    product = "DID_" + device.productName,
                    serial = device.guidInstance ?? "",
                    capabilities = "{\"FFBCapable\":" + device.FFBCapable.ToString().ToLower() + "}"
                });

                return true;
            }
            else
            {
                return false;
            }
        }

        private static void EnableFFBEffect(DirectInputManager.DeviceInfo device)
        {
            if (device.FFBCapable)
            {
                DirectInputManager.DIManager.EnableFFBEffect(device, DirectInputManager.FFBEffects.ConstantForce);
                DirectInputManager.DIManager.EnableFFBEffect(device, DirectInputManager.FFBEffects.Friction);
                DirectInputManager.DIManager.EnableFFBEffect(device, DirectInputManager.FFBEffects.Spring);
                DirectInputManager.DIManager.EnableFFBEffect(device, DirectInputManager.FFBEffects.Damper);
                DirectInputManager.DIManager.EnableFFBEffect(device, DirectInputManager.FFBEffects.Inertia);
            }
        }

        private static void DestroyFFBEffect(DirectInputManager.DeviceInfo device)
        {
            if (device.FFBCapable)
            {
                DirectInputManager.DIManager.DestroyFFBEffect(device, DirectInputManager.FFBEffects.ConstantForce);
                DirectInputManager.DIManager.DestroyFFBEffect(device, DirectInputManager.FFBEffects.Friction);
                DirectInputManager.DIManager.DestroyFFBEffect(device, DirectInputManager.FFBEffects.Spring);
                DirectInputManager.DIManager.DestroyFFBEffect(device, DirectInputManager.FFBEffects.Damper);
                DirectInputManager.DIManager.DestroyFFBEffect(device, DirectInputManager.FFBEffects.Inertia);
            }
        }

        public static void DIDeviceAdded(DirectInputManager.DeviceInfo device)
        {
            AddDIDevice();

            void AddDIDevice()
            {
                Debug.Log("<color=#9416f9>[DirectInputManager]</color> <color=#6affff>DIDeviceAdded: " + device.productName + " : " + device.guidProduct + "</color>");
                GenerateISLayouts();
                AddDIDeviceToIS(device);
                EnableFFBEffect(device);
                DestroyFFBEffect(device);
            }
        }

        protected virtual void DIDeviceRemoved(DirectInputManager.DeviceInfo device)
        {
            Debug.Log("<color=#9416f9>[DirectInputManager]</color> <color=#ff0000>DIDeviceRemoved: " + device.productName + " : " + device.guidProduct + "</color>");
            DestroyFFBEffect(device);
            // Removing the device makes the Input System call OnRemoved, which clears current if
            // it pointed here.
            InputSystem.RemoveDevice(this);
        }

        protected void DeviceStateChanged(DirectInputManager.DeviceInfo device, DirectInputManager.FlatJoyState2 state)
        {
            // Pinning the boxed state gives Marshal a fixed address to reinterpret as
            // FlatJoyState2State, so both structs must share one memory layout.
            GCHandle handle = GCHandle.Alloc(state, GCHandleType.Pinned);
            FlatJoyState2State newstate = (FlatJoyState2State)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(FlatJoyState2State));
            // PtrToStructure returns its own copy, so the handle can be freed at once.
            handle.Free();

            // The target is found by the reporting GUID rather than by this instance; if no device
            // matches, the state is dropped.
            var deviceIStoUpdate = InputSystem.devices.OfType<DIRacingWheelDevice>().Where(d => d.description.serial == device.guidInstance).FirstOrDefault();

            if (deviceIStoUpdate != null)
            {
                InputSystem.QueueStateEvent(deviceIStoUpdate, newstate);
            } 
        }

        private static void AddAllDIDevicesToIS()
        {
            // Goes through every enumerated device; ones that fail to attach are left out of the
            // Input System.
            foreach (DirectInputManager.DeviceInfo device in DirectInputManager.DIManager.devices)
            {
                AddDIDeviceToIS(device);
                EnableFFBEffect(device);
                DestroyFFBEffect(device);
            }
        }
    }
}
