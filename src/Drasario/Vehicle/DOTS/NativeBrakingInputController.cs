/*
 * Holds brake pedal position, handbrake position and the disabled flag as plain fields. Copy loads
 * them from a BrakingInputControl and Fill writes them back.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeBrakingInputController
    {
        public float PedalPosition;
        public float HandbrakePosition;

        public bool IsControlDisabled;

        public NativeBrakingInputController(float pedalPosition, float handBrakePosition, bool isControlDisabled)
        {
            PedalPosition = pedalPosition;
            HandbrakePosition = handBrakePosition;
            IsControlDisabled = isControlDisabled;
        }

        public NativeBrakingInputController(BrakingInputControl brakingInputControl)
        {
            // Assigning a default value first lets the struct constructor call an instance method.
            // Copy then overwrites all three fields.
            this = new NativeBrakingInputController();
            Copy(brakingInputControl);
        }

        public void Copy(BrakingInputControl brakingInputControl)
        {
            PedalPosition = brakingInputControl.PedalPosition;
            HandbrakePosition = brakingInputControl.HandbrakePosition;
            IsControlDisabled = brakingInputControl.IsControlDisabled;
        }

        /// <summary>
        /// Fill is the reverse of Copy, moving the same three fields in the other direction into
        /// the given control.
        /// </summary>
        public void Fill(BrakingInputControl brakingInputControl)
        {
            brakingInputControl.PedalPosition = PedalPosition;
            brakingInputControl.HandbrakePosition = HandbrakePosition;
            brakingInputControl.IsControlDisabled = IsControlDisabled;
        }
    }
}
