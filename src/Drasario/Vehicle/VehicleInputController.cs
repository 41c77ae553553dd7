/*
 * Base for vehicle input controllers, holding two sets of the five controls: target controls,
 * public through Braking, Clutch, Engine, GearBox and Steering, and current controls, internal
 * through the Current properties. A subclass implements UpdateControls and uses the protected
 * Update methods to copy flags from a target to a current control and write the given values, or
 * zeros when the control is disabled. Reset acts only on the target set, and RefreshComponents is
 * an empty hook that subclasses override to change an entity's components.
 */
using Drasario.Common.Inputs;
using Drasario.DOTS;
using Unity.Entities;


namespace Drasario.Vehicle
{
    public abstract class VehicleInputController : IInputController, IEntityComponentsRefresher
    {
        #region Fields

        /// <summary>
        /// Target controls: either passed to the constructor or created by it, and the only set
        /// that Reset touches.
        /// </summary>
        protected BrakingInputControl  _targetBraking;
        protected ClutchInputControl   _targetClutch;
        protected EngineInputControl   _targetEngine;
        protected GearBoxInputControl  _targetGearBox;
        protected SteeringInputControl _targetSteering;

        /// <summary>
        /// Current controls: always created by the constructors, one of each per controller, and
        /// written by the Update methods.
        /// </summary>
        protected BrakingInputControl  _currentBraking;
        protected ClutchInputControl   _currentClutch;
        protected EngineInputControl   _currentEngine;
        protected GearBoxInputControl  _currentGearBox;
        protected SteeringInputControl _currentSteering;

        #endregion Fields



        #region Properties

        public BrakingInputControl Braking 
        { 
            get { return _targetBraking; }
            protected set { _targetBraking = value; }
        }

        public ClutchInputControl Clutch 
        { 
            get { return _targetClutch; }
            protected set { _targetClutch = value; }
        }

        public EngineInputControl Engine 
        { 
            get { return _targetEngine; }
            protected set { _targetEngine = value; }
        }

        public GearBoxInputControl GearBox 
        { 
            get { return _targetGearBox; }
            protected set { _targetGearBox = value; }
        }

        public SteeringInputControl Steering 
        { 
            get { return _targetSteering; }
            protected set { _targetSteering = value; }
        }


        internal BrakingInputControl CurrentBraking
        {
            get { return _currentBraking; }
            set { _currentBraking = value; }
        }

        internal ClutchInputControl CurrentClutch
        {
            get { return _currentClutch; }
            set { _currentClutch = value; }
        }
        
        internal EngineInputControl CurrentEngine
        {
            get { return _currentEngine; }
            set { _currentEngine = value; }
        }

        internal GearBoxInputControl CurrentGearBox
        {
            get { return _currentGearBox; }
            set { _currentGearBox = value; }
        }

        internal SteeringInputControl CurrentSteering
        {
            get { return _currentSteering; }
            set { _currentSteering = value; }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// Called with a time step; each subclass decides how the target values become current
        /// values.
        /// </summary>
        public abstract void UpdateControls(float deltaTime);


        /// <summary>
        /// Keeps the passed target objects by reference, so the caller and this controller share
        /// them; a null argument is stored as is, and Reset then throws on it.
        /// </summary>
        public VehicleInputController( BrakingInputControl brakingInputControl
                                     , ClutchInputControl clutchInputControl
                                     , EngineInputControl engineInputControl
                                     , GearBoxInputControl gearBoxInputControl
                                     , SteeringInputControl steeringInputControl)
        {
            _targetBraking = brakingInputControl;
            _targetClutch = clutchInputControl;
            _targetEngine = engineInputControl;
            _targetGearBox = gearBoxInputControl;
            _targetSteering = steeringInputControl;

            _currentBraking = new BrakingInputControl();
            _currentClutch = new ClutchInputControl();
            _currentEngine = new EngineInputControl();
            _currentGearBox = new GearBoxInputControl();
            _currentSteering = new SteeringInputControl();
        }


        /// <summary>
        /// Creates fresh target and current controls, so no control is shared with outside code.
        /// </summary>
        public VehicleInputController()
        {
            _targetBraking = new BrakingInputControl();
            _targetClutch = new ClutchInputControl();
            _targetEngine = new EngineInputControl();
            _targetGearBox = new GearBoxInputControl();
            _targetSteering = new SteeringInputControl();

            _currentBraking = new BrakingInputControl();
            _currentClutch = new ClutchInputControl();
            _currentEngine = new EngineInputControl();
            _currentGearBox = new GearBoxInputControl();
            _currentSteering = new SteeringInputControl();
        }


        /// <summary>
        /// The flags are copied before the check, so the check reads the target's disabled state. A
        /// disabled control gets pedal 0 whatever value is passed; otherwise the setter clamps the
        /// value, so 1.3 becomes 1.0.
        /// </summary>
        protected virtual void UpdateEngineInputControl(EngineInputControl currentInputControl, EngineInputControl targetInputControl, float enginePedalPosition)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            currentInputControl.HasManualAcceleration = targetInputControl.HasManualAcceleration;

            if (currentInputControl.IsControlDisabled)
            {
                currentInputControl.PedalPosition = 0.0f;
            }
            else
            {
                currentInputControl.PedalPosition = enginePedalPosition;
            }
        }


        /// <summary>
        /// Writing PedalPosition also moves the old pedal value into PreviousPedalPosition, so
        /// calling this once per update gives the current control a one-step history; a disabled
        /// control gets zeros through the same setters.
        /// </summary>
        protected virtual void UpdateBrakingInputControl(BrakingInputControl currentInputControl, BrakingInputControl targetInputControl, float handBrakePosition, float brakingPedalPosition)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            currentInputControl.HasManualBrake = targetInputControl.HasManualBrake;

            if (!currentInputControl.IsControlDisabled)
            {
                currentInputControl.HandbrakePosition = handBrakePosition;
                currentInputControl.PedalPosition = brakingPedalPosition;
            }
            else
            {
                currentInputControl.HandbrakePosition  = 0.0f;
                currentInputControl.PedalPosition = 0.0f;
            }
        }
        
        /// <summary>
        /// The setter clamps the position to -1 to 1, while velocity is copied unchanged; a
        /// disabled control gets both set to 0.
        /// </summary>
        protected virtual void UpdateSteeringInputControl(SteeringInputControl currentInputControl, SteeringInputControl targetInputControl, float steeringPosition, float steeringVelocity)
        {
            currentInputControl.IsControlDisabled = Steering.IsControlDisabled;
            currentInputControl.IsControlReversed = Steering.IsControlReversed;

            if (!currentInputControl.IsControlDisabled)
            {
                currentInputControl.Position = steeringPosition;
                currentInputControl.Velocity = steeringVelocity;
            }
            else
            {
                currentInputControl.Position = 0.0f;
                currentInputControl.Velocity = 0.0f;
            }
        }

        /// <summary>
        /// The type is copied whether or not the control is disabled; shift requests come from the
        /// target only while control is enabled and are cleared otherwise.
        /// </summary>
        protected virtual void UpdateGearBoxInputControl(GearBoxInputControl currentInputControl, GearBoxInputControl targetInputControl)
        {
            currentInputControl.IsControlDisabled = targetInputControl.IsControlDisabled;
            currentInputControl.Type = GearBox.Type;

            if (!CurrentGearBox.IsControlDisabled)
            {
                currentInputControl.ShiftDown = targetInputControl.ShiftDown;
                currentInputControl.ShiftUp = targetInputControl.ShiftUp;
            }
            else
            {
                currentInputControl.ShiftDown = false;
                currentInputControl.ShiftUp = false;
            }
        }

        /// <summary>
        /// Resets only the five target controls, and their flags stay as they are because Reset is
        /// called rather than ResetAll; the current controls keep their values until the next
        /// Update call overwrites them.
        /// </summary>
        public virtual void Reset()
        {
            _targetBraking.Reset();
            _targetClutch.Reset();
            _targetEngine.Reset();
            _targetGearBox.Reset();
            _targetSteering.Reset();
        }

        /// <summary>
        /// Empty by default, so a controller that does not override it leaves the entity's
        /// components unchanged.
        /// </summary>
        public virtual void RefreshComponents(EntityManager entityManager, Entity entity)
        {

        }

        #endregion Methods
    }
}
