using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using Drasario.Core.Inputs.DIRacingWheel;

namespace Drasario.GCU3.Input.InputDevices
{
    [InputControlLayout(stateType = typeof(FlatJoyState2State), displayName = "Thrustmaster RacingWheel Device")]
    public sealed class ThrustmasterRacingWheelDevice : DIRacingWheelDevice, IInputUpdateCallbackReceiver
    {
        private static string _device = "Thrustmaster_RacingWheel";
        private static string _deviceModel = "Thrustmaster";

        public static ThrustmasterRacingWheelDevice current { get; private set; }

        [RuntimeInitializeOnLoadMethod]
        private static void Initialize()
        {
            try
            {
                GenerateISLayouts();
            }
            catch (DllNotFoundException ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>
        /// Register the layout to the Unity InputSystem
        /// </summary>
        public static void GenerateISLayouts()
        {
            string ISDeviceName = _device;
            InputDeviceMatcher ISDeviceMatcher = new InputDeviceMatcher()
                .WithInterface("DI_RacingWheel");

            ISDeviceMatcher = ISDeviceMatcher
                    .WithProduct("(?i)^.*" + _deviceModel + ".*$");

#if XBOX_DEBUG || XBOX_DEV
            Debug.Log("Registering " + ISDeviceName + " as a new InputSystem layout");
#endif
            InputSystem.RegisterLayout<ThrustmasterRacingWheelDevice>(
                ISDeviceName,
                ISDeviceMatcher);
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
                current = null;
        }

        protected override void DIDeviceRemoved(DirectInputManager.DeviceInfo device)
        {
            InputSystem.RemoveLayout(_device);

            base.DIDeviceRemoved(device);
        }
    }
}
