using Drasario.Common;
using Drasario.Physics.Dynamics;
using Drasario.Vehicle.DOTS;
using Unity.Entities;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Snapshot of gearbox state passed to listeners. It is only meaningful while IsValid is true.
    /// </summary>
    public struct GearBoxEventArgs : IEventArgs
    {
        private Entity _entity;

        private bool _isValid;
        private GearBoxRatio _ratio;
        private GearBoxState _state;
        private float _minOutputShaftRpm;
        private float _maxOutputShaftRpm;
        private float _outputShaftRpm;

        public GearBoxEventArgs(Entity entity)
        {
            _entity = entity;

            _isValid = false;
            _ratio = GearBoxRatio.Neutral;
            // Count is a sentinel for an unfilled snapshot, not a real gearbox state.
            _state = GearBoxState.Count;
            _minOutputShaftRpm = 0.0f;
            _maxOutputShaftRpm = 0.0f;
            _outputShaftRpm = 0.0f;
        }

        /// <summary>
        /// Gets a reference to the source <see cref="Dynamics"/>.
        /// </summary>
        public Dynamics Dynamics
        {
            get => DynamicsSingleton.Instance.GetDynamicsByEntity(_entity);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has been filled and
        /// contains valid data.
        /// </summary>
        public bool IsValid
        {
            get => _isValid;
        }

        /// <summary>
        /// Gets the state of the <see cref="GearBox"/>.
        /// </summary>
        public GearBoxState State
        {
            get => _state;
        }

        /// <summary>
        /// Gets the selected <see cref="GearBoxRatio"/>.
        /// </summary>
        public GearBoxRatio Ratio
        {
            get => _ratio;
        }

        /// <summary>
        /// Gets the output shaft associated to minimum gear box RPM.
        /// </summary>
        public float MinOutputShaftRpm
        {
            get => _minOutputShaftRpm;
            internal set => _minOutputShaftRpm = value;
        }

        /// <summary>
        /// Gets the output shaft associated to maximum gear box RPM.
        /// </summary>
        public float MaxOutputShaftRpm
        {
            get => _maxOutputShaftRpm;
            internal set => _maxOutputShaftRpm = value;
        }

        /// <summary>
        /// Gets the output shaft RPM.
        /// </summary>
        public float OutputShaftRpm
        {
            get => _outputShaftRpm;
            internal set => _outputShaftRpm = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a shifting up
        /// </summary>
        public bool HasShiftedUp(GearBoxRatio previousGearBoxRatio)
        {
            // Relies on GearBoxRatio enum values being ordered from lowest to highest gear;
            // reordering the enum breaks both shift checks.
            return previousGearBoxRatio < _ratio;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a shifting down
        /// </summary>
        public bool HasShiftedDown(GearBoxRatio previousGearBoxRatio)
        {
            return previousGearBoxRatio > _ratio;
        }

        /// <summary>
        /// Fills this instance with data from the specified <see cref="GearBox"/> data.
        /// </summary>
        public void Fill(in NativeEngine nativeEngine, in NativeGearBox gearBox)
        {
            _isValid = true;
            _ratio = gearBox.RatioId;
            _state = gearBox.ControlState;
            // Lowest useful output speed is idle RPM through first gear. For example, a first-gear
            // inverse ratio of 0.25 at 800 idle RPM gives 200.
            _minOutputShaftRpm = gearBox.GetInvRatio(GearBoxRatio.First) * nativeEngine.IdleRpm;
            // Highest output speed uses the max-ratio inverse at engine max RPM. For example, 0.8
            // × 7000 gives 5600.
            _maxOutputShaftRpm = gearBox.InvMaxRatio * nativeEngine.MaxRpm;
            _outputShaftRpm = gearBox.NativeShaftOutput.Velocity * Constants.RpsToRpm;
        }

        /// <summary>
        /// Clears this instance and invalidates it.
        /// </summary>
        public void Clear()
        {
            _isValid = false;
            _ratio = GearBoxRatio.Neutral;
            _state = GearBoxState.Count;
            _minOutputShaftRpm = 0.0f;
            _maxOutputShaftRpm = 0.0f;
            _outputShaftRpm = 0.0f;
        }
    }
}
