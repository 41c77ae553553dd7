/*
 * Holds steering position, a reversal flag and the disabled flag, like
 * NativeSteeringInputController but without velocity and with lower-case fields. Copy loads them
 * from a SteeringInputControl and Fill writes them back.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct SteeringInputControlData
    {
        public bool isControlReversed;
        public float position;

        /// <summary>
        /// Flips the sign when reversed; for example, position -0.25 with isControlReversed true
        /// gives 0.25. The stored position stays raw.
        /// </summary>
        public float PositionWithReversed
        {
            get { return isControlReversed ? -position : position; }
        }

        public bool isControlDisabled;

        public SteeringInputControlData(bool isControlReversed, float position, bool isControlDisabled)
        {
            this.isControlReversed = isControlReversed;
            this.position = position;
            this.isControlDisabled = isControlDisabled;
        }

        public SteeringInputControlData(SteeringInputControl steering)
        {
            this = new SteeringInputControlData();
            Copy(steering);
        }

        /// <summary>
        /// Velocity is not read from the control, so it is lost when the data passes through this
        /// struct.
        /// </summary>
        public void Copy(SteeringInputControl steeringInputControl)
        {
            isControlReversed = steeringInputControl.IsControlReversed;
            position = steeringInputControl.Position;
            isControlDisabled = steeringInputControl.IsControlDisabled;
        }

        /// <summary>
        /// Writes only position and the two flags, leaving the target control's Velocity as it was.
        /// </summary>
        public void Fill(SteeringInputControl steeringInputControl)
        {
            steeringInputControl.IsControlReversed = isControlReversed;
            steeringInputControl.Position = position;
            steeringInputControl.IsControlDisabled = isControlDisabled;
        }
    }
}
