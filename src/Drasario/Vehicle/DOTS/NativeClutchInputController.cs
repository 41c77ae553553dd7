/*
 * Holds the clutch pedal position as a plain field. Copy loads it from a ClutchInputControl and
 * Fill writes it back.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeClutchInputController
    {
        public float PedalPosition;

        public NativeClutchInputController(float position)
        {
            PedalPosition = position;
        }

        public NativeClutchInputController(ClutchInputControl clutch)
        {
            this = new NativeClutchInputController();
            Copy(clutch);
        }

        public void Copy(ClutchInputControl clutchInputControl)
        {
            // The source property is named Position, while the field here is PedalPosition.
            PedalPosition = clutchInputControl.Position;
        }

        public void Fill(ClutchInputControl clutchInputControl)
        {
            clutchInputControl.Position = PedalPosition;
        }
    }
}
