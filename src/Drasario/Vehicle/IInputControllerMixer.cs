/*
 * Abstract input controller that carries an optional second VehicleInputController alongside its
 * own controls. Reset resets that second controller, if one is set, before resetting its own
 * target controls.
 */
namespace Drasario.Vehicle
{
    public abstract class IInputControllerMixer : VehicleInputController
    {
        #region Fields

        protected VehicleInputController _additionalInputController;

        #endregion Fields


        #region Methods

        public IInputControllerMixer() 
            : base()
        {

        }

        #endregion Methods



        #region Properties

        public VehicleInputController AdditionalInputController
        {
            get { return _additionalInputController; }
            set { _additionalInputController = value; }
        }

        #endregion Properties



        #region Methods

        public override void Reset()
        {
            if (_additionalInputController != null)
            {
                _additionalInputController.Reset();
            }

            base.Reset();
        }

        #endregion Methods
    }
}
