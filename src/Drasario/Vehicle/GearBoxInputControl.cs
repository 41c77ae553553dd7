/*
 * Holds one vehicle's gearbox input: the gearbox type, one-step shift-up and shift-down requests,
 * and a disabled flag. ResetAll restores the automatic type and clears the flag, and Reset then
 * clears both shift requests.
 */
namespace Drasario.Vehicle
{
    public class GearBoxInputControl : InputControl
    {
        #region Fields

        private bool _isControlDisabled;

        private GearBoxType _gearBoxType;

        private bool _shiftDown;

        private bool _shiftUp;

        #endregion Fields



        #region Properties

        public bool IsControlDisabled
        {
            get { return _isControlDisabled; }
            set { _isControlDisabled = value; }
        }

        public GearBoxType Type
        {
            get { return _gearBoxType; }
            set
            {
                if (_gearBoxType != value)
                {
                    _gearBoxType = value;
                }
            }
        }

        /// <summary>
        /// ShiftDown and ShiftUp are independent flags; nothing in this class stops both being true
        /// at once.
        /// </summary>
        public bool ShiftDown
        {
            get { return _shiftDown; }
            set { _shiftDown = value; }
        }
        
        public bool ShiftUp
        {
            get { return _shiftUp; }
            set { _shiftUp = value; }
        }

        #endregion Properties



        #region Methods

        public void ResetAll()
        {
            IsControlDisabled = false;
            Type = GearBoxType.Automatic;

            Reset();
        }

        public void Reset()
        {
            ShiftDown = false;
            ShiftUp = false;
        }

        public static GearBoxRatio ShiftTo()
        {
            return GearBoxRatio.Count;
        }

        #endregion Methods
    }
}
