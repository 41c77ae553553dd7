/*
 * Holds the accelerator pedal position, the manual acceleration flag and the disabled flag. Copy
 * loads them from an EngineInputControl and Fill writes them back.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeEngineInputController
    {
        public float PedalPosition;

        public bool HasManualAcceleration;
        public bool IsControlDisabled;

        public NativeEngineInputController(float pedalPosition, bool hasManualAcceleration, bool isControlDisabled)
        {
            PedalPosition = pedalPosition;
            HasManualAcceleration = hasManualAcceleration;
            IsControlDisabled = isControlDisabled;
        }

        public NativeEngineInputController(EngineInputControl engine)
        {
            // Starts from a default value so Copy can be called inside the constructor; Copy then
            // sets every field.
            this = new NativeEngineInputController();
            Copy(engine);
        }

        public void Copy(EngineInputControl engineInputControl)
        {
            PedalPosition = engineInputControl.PedalPosition;
            HasManualAcceleration = engineInputControl.HasManualAcceleration;
            IsControlDisabled = engineInputControl.IsControlDisabled;
        }

        /// <summary>
        /// Fill is the reverse of Copy, writing all three fields into the given EngineInputControl.
        /// </summary>
        public void Fill(EngineInputControl engineInputControl)
        {
            engineInputControl.PedalPosition = PedalPosition;
            engineInputControl.HasManualAcceleration = HasManualAcceleration;
            engineInputControl.IsControlDisabled = IsControlDisabled;
        }
    }
}
