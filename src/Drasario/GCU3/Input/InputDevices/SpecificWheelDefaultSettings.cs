using System;

using UnityEngine;

using Drasario.Core.Inputs.DIRacingWheel;

namespace Drasario.GCU3.Input.InputDevices
{
    /// <summary>
    /// Default wheel settings applied to one wheel type, chosen by the type name stored in the
    /// asset.
    /// </summary>
    public sealed class SpecificWheelDefaultSettings : ScriptableObject
    {
        /// <summary>
        /// Type.GetType returns null when the name cannot be resolved. Outside the calling assembly
        /// and mscorlib, the name must be assembly-qualified.
        /// </summary>
        [SerializeField] private string _wheelTypeName = string.Empty;
        [SerializeField] private bool _toggleSteeringCentering;
        [SerializeField] private bool _toggleSmartBrakingInvert;
        [SerializeField] private bool _toggleSmartThrottleInvert;

        /// <summary>
        /// Type for the specific wheel. Ex: LogitechG920RacingWheelDevice
        /// </summary>
        public Type WheelType { get => Type.GetType(_wheelTypeName); }
        /// <summary>
        /// Toggle whether steering centering should be activated or not (ffb factor is set to 0 when this is toggled on)
        /// </summary>
        public bool ToggleSteeringCentering { get => _toggleSteeringCentering; }
        /// <summary>
        /// Toggle whether the smart braking should be inverted or not (axis used but still can be applied on buttons) (enhances control on wheel)
        /// </summary>
        public bool ToggleSmartBrakingInvert { get => _toggleSmartBrakingInvert; }
        /// <summary>
        /// Toggle whether the smart thorttle should be invrted or not (axis used but still can be applied on buttons) (enhances control on wheel)
        /// </summary>
        public bool ToggleSmartThrottleInvert { get => _toggleSmartThrottleInvert; }
    }
}
