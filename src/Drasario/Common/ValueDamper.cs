/*
 * Moves a float value toward a commanded target over time, with its tuning held in a separate
 * serializable struct. ApplyData stores the tuning. Start then resets the live state and copies
 * the default max velocity and flags from it. Each UpdateValue closes a deltaTime/ConvergenceTime
 * share of the gap between Value and ValueCommand, optionally through acceleration and velocity
 * limits, and clamps the result to ±MaxValue. Setting Velocity switches to driving Value by
 * velocity instead. Lerp blends two snapshots, and Serialize writes only the live state.
 */
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Common 
{
    /// <summary>
    /// Tuning for a ValueDamper; the constructor sets only the convergence time, so limits and
    /// flags start at zero.
    /// </summary>
    public struct DtdValueDamperData : IValueDamperData
    {
        [DtdSerializeField] private BitArray _defaultFlags;
        [DtdSerializeField] private float    _maxAcceleration;
        [DtdSerializeField] private float    _defaultMaxVelocity;
        [DtdSerializeField] private float    _maxValue;
        [DtdSerializeField] private float    _convergenceTime;

        public float            MaxAcceleration   => _maxAcceleration;
        public float            MaxValue          => _maxValue;
        public float            ConvergenceTime   => _convergenceTime;
        public float            DefaultMaxVelocity => _defaultMaxVelocity;
        public BitArray         DefaultFlags      => _defaultFlags;

        /// <summary>
        /// These use the same bit positions as the live flags in ValueDamper (1, 2 and 4), which
        /// matters because Start copies the whole bit array across.
        /// </summary>
        private bool            IsDefaultVelocityControlled { get { return _defaultFlags.GetBit(2); } set { _defaultFlags.SetBit(2, value); } }
        private bool            IsDefaultVelocityClamped    { get { return _defaultFlags.GetBit(4); } set { _defaultFlags.SetBit(4, value); } }
        private bool            IsDefaultAccelerationClamped{ get { return _defaultFlags.GetBit(1); } set { _defaultFlags.SetBit(1, value); } }
        
        
        public DtdValueDamperData(float convergenceTime)
        {
            _defaultFlags = default;
            _maxAcceleration = default;
            _defaultMaxVelocity = default;
            _maxValue = default;
            _convergenceTime = convergenceTime;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    
    public struct ValueDamper : ISerializable
    {
        private float         _acceleration;
        private float         _velocity;
        private float         _value;
        private float         _valueCommand;
        /// <summary>
        /// Bit 1 enables acceleration clamping, bit 2 velocity-controlled mode and bit 4 velocity
        /// clamping.
        /// </summary>
        private BitArray      _flags;
        private float         _maxVelocity;
        private DtdValueDamperData _valueDamperData;

        public float            MaxAcceleration        => _valueDamperData.MaxAcceleration;
        public float            DefaultMaxVelocity     => _valueDamperData.DefaultMaxVelocity;
        public float            MaxValue               => _valueDamperData.MaxValue;
        public float            ConvergenceTime        => _valueDamperData.ConvergenceTime;
        public BitArray         DefaultFlags           => _valueDamperData.DefaultFlags;

        public bool             IsAccelerationClamped  { get { return _flags.GetBit(1); } set { _flags.SetBit(1, value); } }
        private bool            IsVelocityControlled   { get { return _flags.GetBit(2); } set { _flags.SetBit(2, value); } }
        private bool            IsVelocityClamped      { get { return _flags.GetBit(4); } set { _flags.SetBit(4, value); } }

        public float            MaxVelocity            { get => _maxVelocity; set => _maxVelocity = value; }

        public float            Acceleration           => _acceleration;

        /// <summary>
        /// Setting a velocity also sets the velocity-controlled bit. It stays set until Init or
        /// Start resets the flags, and while it is set UpdateValue ignores ValueCommand.
        /// </summary>
        public float            Velocity               
        {
            get => _velocity;
            set
            {
                _velocity = value;
                IsVelocityControlled = true;
            }
        }

        public float            Value                  { get => _value; set => _value = value; }

        public float            ValueCommand           { get => _valueCommand; set => _valueCommand = value; }

        /// <summary>
        /// Positive when the target lies above the current value.
        /// </summary>
        public float            ValueOffset            => _valueCommand - _value;


        /// <summary>
        /// Zeroes the live state but keeps the applied data; unlike Start, it leaves max velocity
        /// at zero and all flags cleared.
        /// </summary>
        public void Init()
        {
            _acceleration = 0f;
            _velocity = 0f;
            _value = 0f;
            _valueCommand = 0f;
            _flags = default;
            _maxVelocity = 0f;
        }

        public void ApplyData(DtdValueDamperData valueDamperData)
        {
            _valueDamperData = valueDamperData;
        }

        public void Start()
        {
            _acceleration = 0;
            _velocity = 0;
            _value = 0;
            _valueCommand = 0;
            // ApplyData must come first; otherwise max velocity and flags come from an all-zero
            // data struct.
            _maxVelocity = DefaultMaxVelocity;
            _flags = DefaultFlags;
        }

        /// <summary>
        /// Setting the command too leaves a zero offset, so the next update does not move the
        /// value; flags and max velocity are kept.
        /// </summary>
        public void ForceValue(float value)
        {
            _acceleration = 0;
            _velocity = 0;
            _value = value;
            _valueCommand = value;
        }

        public void UpdateValue(float deltaTime)
        {
            // A zero or negative step changes nothing, which also keeps the divisions by deltaTime
            // below from running with zero.
            if (deltaTime > 0)
            {
                var newValue = _value;
                // Example: offset 10, deltaTime 0.1 and ConvergenceTime 0.5 give a step of 2, a
                // fifth of the gap. A zero convergence time covers the whole gap in one update.
                var newValueOfset = ConvergenceTime != 0f ? ValueOffset * (deltaTime / ConvergenceTime) : ValueOffset;
                if (IsVelocityControlled)
                {
                    newValue += _velocity * deltaTime;
                }
                else 
                {
                    var isAccelerationClamped = IsAccelerationClamped;
                    var isValueClamped = IsVelocityClamped || isAccelerationClamped;
                    if (isValueClamped)
                    {
                        // The velocity that would cover this step exactly, e.g. 2 / 0.1 = 20.
                        var velocity = newValueOfset / deltaTime;
                        if (IsAccelerationClamped)
                        {
                            // Example: _velocity 0, target velocity 20 and deltaTime 0.1 give
                            // acceleration 200. With MaxAcceleration 50 it clamps to 50, so
                            // velocity becomes 0 + 50 × 0.1 = 5.
                            var acceleration = (velocity - _velocity) / deltaTime;
                            _acceleration = Mathf.Clamp(acceleration, -MaxAcceleration, MaxAcceleration);
                            velocity = _velocity + _acceleration * deltaTime;
                        }
                        // This clamp also runs when only acceleration clamping is on, so a zero
                        // max velocity then stops all movement; the result persists in _velocity
                        // for the next update.
                        _velocity = Mathf.Clamp(velocity, -_maxVelocity, _maxVelocity);
                        newValue += _velocity * deltaTime;
                    }
                    else
                    {
                        // This path leaves _velocity and _acceleration unchanged.
                        newValue += newValueOfset;
                    }
                }
                // Runs in every mode, including velocity-controlled.
                _value = Mathf.Clamp(newValue, -MaxValue, MaxValue);
            }
        }

        /// <summary>
        /// Jumps straight to the command and records the velocity that jump implies; deltaTime must
        /// be nonzero.
        /// </summary>
        public void ApplyValueCommand(float deltaTime)
        {
            _velocity = ValueOffset / deltaTime;
            _value = _valueCommand;
        }

        /// <summary>
        /// Max velocity and tuning data are not written, so they keep whatever values the receiving
        /// instance already has; parentDataVersion goes only to the flags.
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref _acceleration, "acceleration");
            serializer.Serialize(ref _velocity, "velocity");
            serializer.Serialize(ref _value, "value");
            serializer.Serialize(ref _valueCommand, "value command");
            serializer.SerializeObject(ref _flags, "flags", parentDataVersion);
        }

        public void Lerp(ValueDamper valueDamper1, ValueDamper valueDamper2, float ratio)
        {
            _acceleration = math.lerp(valueDamper1._acceleration, valueDamper2._acceleration, ratio);
            _velocity = math.lerp(valueDamper1._velocity, valueDamper2._velocity, ratio);
            _value = math.lerp(valueDamper1._value, valueDamper2._value, ratio);
            _valueCommand = math.lerp(valueDamper1._valueCommand, valueDamper2._valueCommand, ratio);
            // Flags can't be blended, so the first snapshot's flags are used until the ratio
            // reaches 1.
            _flags = ratio >= 1 ? valueDamper2._flags : valueDamper1._flags;

        }
    }
}
