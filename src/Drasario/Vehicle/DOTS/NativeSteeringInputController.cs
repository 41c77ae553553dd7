/*
 * Holds steering position, velocity, a reversal flag and the disabled flag as plain fields. Copy
 * loads them from a SteeringInputControl and Fill writes them back. Reversal is applied only when
 * PositionWithReversed is read.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeSteeringInputController
    {
        public bool IsControlReversed;
        public float Position;

        /// <summary>
        /// Flips the sign when reversed; for example, Position 0.5 with IsControlReversed true
        /// gives -0.5. Position itself keeps the raw value, and Copy and Fill transfer that raw
        /// value.
        /// </summary>
        public float PositionWithReversed
        {
            get { return IsControlReversed ? -Position : Position; }
        }

        public float Velocity;

        public bool IsControlDisabled;

        public NativeSteeringInputController(bool isControlReversed, float position, float velocity, bool isControlDisabled)
        {
            IsControlReversed = isControlReversed;
            Position = position;
            Velocity = velocity;
            IsControlDisabled = isControlDisabled;
        }

        public NativeSteeringInputController(SteeringInputControl steering)
        {
            this = new NativeSteeringInputController();
            Copy(steering);
        }

        /// <summary>
        /// Copies all four fields, including Velocity, which SteeringInputControlData does not
        /// carry.
        /// </summary>
        public void Copy(SteeringInputControl steeringInputControl)
        {
            IsControlReversed = steeringInputControl.IsControlReversed;
            Position = steeringInputControl.Position;
            Velocity = steeringInputControl.Velocity;
            IsControlDisabled = steeringInputControl.IsControlDisabled;
        }

        /// <summary>
        /// The reverse of Copy, writing the raw Position and the flag rather than the reversed
        /// value.
        /// </summary>
        public void Fill(SteeringInputControl steeringInputControl)
        {
            steeringInputControl.IsControlReversed = IsControlReversed;
            steeringInputControl.Position = Position;
            steeringInputControl.Velocity = Velocity;
            steeringInputControl.IsControlDisabled = IsControlDisabled;
        }
    }
}
