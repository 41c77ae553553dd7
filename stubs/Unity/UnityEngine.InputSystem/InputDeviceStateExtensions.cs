// Stand-in for Unity's Input System package (UnityEngine.InputSystem CopyState extension): not the package; copies a device's current state.
using System;

namespace UnityEngine.InputSystem
{
    public static class InputDeviceStateExtensions
    {
        /// <summary>Copies the device's current state (a mouse's state is rebuilt from its controls).</summary>
        public static void CopyState<TState>(this InputDevice device, ref TState state) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            state = LowLevel.DeviceState.Read<TState>(device);
        }
    }
}
