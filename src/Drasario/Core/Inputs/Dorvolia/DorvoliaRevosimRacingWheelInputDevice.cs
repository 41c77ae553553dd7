using System;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Layouts;

namespace Drasario.Core.Inputs.Dorvolia
{
    /// <summary>
    /// The Revosim wheel as an input device, added when its SDK reports it connected; its angle,
    /// lights and telemetry go to the wheel through the SDK by its handle.
    /// </summary>
    [InputControlLayout(displayName = "Revosim Racing Wheel")]
    public class DorvoliaRevosimRacingWheelInputDevice : InputDevice, IRacingWheelDevice
    {
        private int _leds;

        /// <summary>The SDK's handle of the wheel.</summary>
        public IntPtr DeviceHandle { get; protected set; }

        /// <summary>The angle the wheel turns through, in degrees.</summary>
        public short GetWheelAngle()
        {
            return DorvoliaRevosimRacingWheelSDK.GetWheelAngle(DeviceHandle);
        }

        public void SetWheelAngle(short angle)
        {
            DorvoliaRevosimRacingWheelSDK.SetWheelAngle(DeviceHandle, angle);
        }

        /// <summary>Sets the lights shown with the next telemetry.</summary>
        public void UpdateLed(int leds)
        {
            _leds = leds;
        }

        /// <summary>Sends the lights (and what else the wheel shows) to the wheel.</summary>
        public void SendTelemetry()
        {
            DorvoliaRevosimRacingWheelSDK.SetLed(DeviceHandle, _leds);
        }
    }
}
