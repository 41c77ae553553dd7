// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls): not the package; button, axis, stick and key controls holding their last written value.
namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// Controls keep the last value written to them. A button records the Time.frameCount at which
    /// a write crosses the press point in either direction, and a key also notifies its keyboard.
    /// Stick and dpad writes pass down to their axis and direction children.
    /// </summary>
    public class AxisControl : InputControl<float>
    {
        public override float EvaluateMagnitude() => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        internal int m_PressedFrame = -1;
        internal int m_ReleasedFrame = -1;

        public bool isPressed => ReadValue() >= InputSystem.settings.defaultButtonPressPoint;

        public bool wasPressedThisFrame => m_PressedFrame == Time.frameCount;

        public bool wasReleasedThisFrame => m_ReleasedFrame == Time.frameCount;

        internal override void WriteValue(float value)
        {
            var wasPressed = isPressed;
            base.WriteValue(value);
            var nowPressed = isPressed;
            if (!wasPressed && nowPressed)
                m_PressedFrame = Time.frameCount;
            else if (wasPressed && !nowPressed)
                m_ReleasedFrame = Time.frameCount;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal override void WriteValue(float value)
        {
            base.WriteValue(value);
            if (device is Keyboard keyboard && keyboard.anyKey != null && keyboard.anyKey != this)
                keyboard.KeyChanged();
        }
    }

    public class IntegerControl : InputControl<int>
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; private set; }
        public AxisControl y { get; private set; }

        public Vector2Control()
        {
            x = AddChild<AxisControl>("x", "Axis", "X");
            y = AddChild<AxisControl>("y", "Axis", "Y");
        }

        internal override Vector2 ReadCurrentValue() => new Vector2(x.ReadValue(), y.ReadValue());

        internal override void WriteValue(Vector2 value)
        {
            x.WriteValue(value.x);
            y.WriteValue(value.y);
            m_Value = value;
            m_UpdatedFrame = Time.frameCount;
        }

        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        public StickControl()
        {
            up = AddChild<ButtonControl>("up", "Button", "Up");
            down = AddChild<ButtonControl>("down", "Button", "Down");
            left = AddChild<ButtonControl>("left", "Button", "Left");
            right = AddChild<ButtonControl>("right", "Button", "Right");
        }

        internal override void WriteValue(Vector2 value)
        {
            base.WriteValue(value);
            // Only the negative part is cut off here, while the Input System clamps each stick
            // direction to the range 0 to 1.
            up.WriteValue(Mathf.Max(value.y, 0f));
            down.WriteValue(Mathf.Max(-value.y, 0f));
            left.WriteValue(Mathf.Max(-value.x, 0f));
            right.WriteValue(Mathf.Max(value.x, 0f));
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; private set; }
        public ButtonControl down { get; private set; }
        public ButtonControl left { get; private set; }
        public ButtonControl right { get; private set; }

        public DpadControl()
        {
            up = AddChild<ButtonControl>("up", "Button", "Up");
            down = AddChild<ButtonControl>("down", "Button", "Down");
            left = AddChild<ButtonControl>("left", "Button", "Left");
            right = AddChild<ButtonControl>("right", "Button", "Right");
        }

        internal override void WriteValue(Vector2 value)
        {
            base.WriteValue(value);
            up.WriteValue(value.y > 0 ? 1f : 0f);
            down.WriteValue(value.y < 0 ? 1f : 0f);
            left.WriteValue(value.x < 0 ? 1f : 0f);
            right.WriteValue(value.x > 0 ? 1f : 0f);
        }
    }

    public class DeltaControl : Vector2Control
    {
    }
}
