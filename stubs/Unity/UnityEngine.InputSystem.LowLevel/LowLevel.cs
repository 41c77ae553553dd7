// Stand-in for Unity's Input System package (UnityEngine.InputSystem.LowLevel): not the package; there is no event queue, state writes go straight into the controls' values.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.LowLevel
{
    public interface IInputUpdateCallbackReceiver
    {
        void OnUpdate();
    }

    public interface IInputStateTypeInfo
    {
        FourCC format { get; }
    }

    public struct FourCC : IEquatable<FourCC>
    {
        private readonly int m_Code;

        public FourCC(int i) { m_Code = i; }

        public FourCC(char a, char b = ' ', char c = ' ', char d = ' ')
        {
            m_Code = (a << 24) | (b << 16) | (c << 8) | d;
        }

        public static implicit operator int(FourCC fourCC) => fourCC.m_Code;
        public static implicit operator FourCC(int i) => new FourCC(i);

        public override string ToString() =>
            $"{(char)(m_Code >> 24)}{(char)((m_Code & 0xff0000) >> 16)}{(char)((m_Code & 0xff00) >> 8)}{(char)(m_Code & 0xff)}";

        public bool Equals(FourCC other) => m_Code == other.m_Code;
        public override bool Equals(object obj) => obj is FourCC other && Equals(other);
        public override int GetHashCode() => m_Code;
        public static bool operator ==(FourCC left, FourCC right) => left.m_Code == right.m_Code;
        public static bool operator !=(FourCC left, FourCC right) => left.m_Code != right.m_Code;
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,
        Forward,
        Back,
    }

    public struct MouseState : IInputStateTypeInfo
    {
        public static FourCC Format => new FourCC('M', 'O', 'U', 'S');

        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;
        public ushort displayIndex;
        public ushort clickCount;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var bit = 1 << (int)button;
            if (state)
                buttons |= (ushort)bit;
            else
                buttons &= (ushort)~bit;
            return this;
        }

        public FourCC format => Format;
    }

    public static class InputState
    {
        /// <summary>Writes the value into the control at once, then feeds the enabled actions bound to it.</summary>
        public static void Change<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            control.WriteValue(value);
            InputSystem.NotifyControlChanged(control);
        }

        /// <summary>Writes a whole device state (a MouseState goes into a mouse's controls), then feeds the bound actions.</summary>
        public static void Change<TState>(InputDevice device, TState state) where TState : struct
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            DeviceState.Write(device, state);
            InputSystem.NotifyControlChanged(device);
        }
    }

    internal static class DeviceState
    {
        internal static void Write<TState>(InputDevice device, TState state) where TState : struct
        {
            // For any pair other than a Mouse with a MouseState, nothing is written here, though
            // the update frame below is still stamped; the package instead copies the whole state
            // struct into the device's state memory.
            if (device is Mouse mouse && state is MouseState mouseState)
            {
                mouse.position.WriteValue(mouseState.position);
                mouse.delta.WriteValue(mouseState.delta);
                mouse.scroll.WriteValue(mouseState.scroll);
                mouse.clickCount.WriteValue(mouseState.clickCount);
                WriteButton(mouse.leftButton, mouseState.buttons, MouseButton.Left);
                WriteButton(mouse.rightButton, mouseState.buttons, MouseButton.Right);
                WriteButton(mouse.middleButton, mouseState.buttons, MouseButton.Middle);
                WriteButton(mouse.forwardButton, mouseState.buttons, MouseButton.Forward);
                WriteButton(mouse.backButton, mouseState.buttons, MouseButton.Back);
                mouse.press.WriteValue((mouseState.buttons & 1) != 0 ? 1f : 0f);
            }
            device.m_UpdatedFrame = Time.frameCount;
        }

        private static void WriteButton(ButtonControl button, ushort buttons, MouseButton which)
            => button.WriteValue((buttons & (1 << (int)which)) != 0 ? 1f : 0f);

        internal static TState Read<TState>(InputDevice device) where TState : struct
        {
            if (device is Mouse mouse && typeof(TState) == typeof(MouseState))
            {
                var s = new MouseState
                {
                    position = mouse.position.ReadValue(),
                    delta = mouse.delta.ReadValue(),
                    scroll = mouse.scroll.ReadValue(),
                    clickCount = (ushort)mouse.clickCount.ReadValue(),
                };
                s = s.WithButton(MouseButton.Left, mouse.leftButton.isPressed)
                    .WithButton(MouseButton.Right, mouse.rightButton.isPressed)
                    .WithButton(MouseButton.Middle, mouse.middleButton.isPressed)
                    .WithButton(MouseButton.Forward, mouse.forwardButton.isPressed)
                    .WithButton(MouseButton.Back, mouse.backButton.isPressed);
                return (TState)(object)s;
            }
            return default;
        }
    }
}
