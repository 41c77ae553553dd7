/*
 * Once the base racing-wheel setup is done, scans the connected input devices in order. The first
 * device whose exact runtime type equals a WheelType in the serialized list copies that entry's
 * steering-centering, smart braking-invert and smart throttle-invert toggles into
 * InternalRacingWheelSettings. Because types must match exactly, subclasses of a listed type do
 * not match. With no match, the settings keep the base values.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Drasario.Core.Inputs;
using Drasario.GCU3.Input.InputDevices;

namespace Drasario.GCU3.Inputs
{
    public sealed class GCU3RacingWheelManager : RacingWheelManager
    {
        [SerializeField] private List<SpecificWheelDefaultSettings> _specificWheelDefaultSettings = new List<SpecificWheelDefaultSettings>();
        public IReadOnlyList<SpecificWheelDefaultSettings> SpecificWheelDefaultSettings => _specificWheelDefaultSettings;

        protected override void Initialized()
        {
            base.Initialized();

            foreach (var device in InputSystem.devices)
            {
                foreach (var settings in _specificWheelDefaultSettings)
                {
                    if (device.GetType() == settings.WheelType)
                    {
                        InternalRacingWheelSettings.SteeringCentering = settings.ToggleSteeringCentering;
                        InternalRacingWheelSettings.BrakingSmartInvert = settings.ToggleSmartBrakingInvert;
                        InternalRacingWheelSettings.ThrottleSmartInvert = settings.ToggleSmartThrottleInvert;
                        // Returning here means only the first matching device, with its first
                        // matching entry, is applied, even if several wheels are connected.
                        return;
                    }
                }
            }
        }
    }
}
