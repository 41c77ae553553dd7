/*
 * Holds the shift-up and shift-down requests, the gearbox type and the disabled flag. Copy loads
 * them from a GearBoxInputControl and Fill writes them back.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeGearBoxInputController
    {
        public bool ShiftDown;
        public bool ShiftUp;

        public GearBoxType GearBoxType;
        public bool IsControlDisabled;

        public NativeGearBoxInputController(bool shiftDown, bool shiftUp, GearBoxType gearBoxType, bool isControlDisabled)
        {
            ShiftDown = shiftDown;
            ShiftUp = shiftUp;
            GearBoxType = gearBoxType;
            IsControlDisabled = isControlDisabled;
        }

        public NativeGearBoxInputController(GearBoxInputControl gearBox)
        {
            // Starts from a default value so Copy can run inside the constructor, then all four
            // fields come from the control.
            this = new NativeGearBoxInputController();
            Copy(gearBox);
        }

        public void Copy(GearBoxInputControl gearBoxInputControl)
        {
            ShiftDown = gearBoxInputControl.ShiftDown;
            ShiftUp = gearBoxInputControl.ShiftUp;
            // The control's Type property maps to this struct's GearBoxType field, in both Copy
            // and Fill.
            GearBoxType = gearBoxInputControl.Type;
            IsControlDisabled = gearBoxInputControl.IsControlDisabled;
        }

        public void Fill(GearBoxInputControl gearBoxInputControl)
        {
            gearBoxInputControl.ShiftDown = ShiftDown;
            gearBoxInputControl.ShiftUp = ShiftUp;
            gearBoxInputControl.Type = GearBoxType;
            gearBoxInputControl.IsControlDisabled = IsControlDisabled;
        }
    }
}
