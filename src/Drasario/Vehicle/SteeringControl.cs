/*
 * Holds steering state for one vehicle. A damped position is commanded from input or from a wanted
 * angle; a maximum angle and a maximum position velocity come from curves sampled at the current
 * speed; and a wheel angle is built from position, maximum angle and an offset. Update must run
 * each frame in order: sample the curves at the current speed, move the position, then derive the
 * angle from the freshly sampled maximum.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Burst;
using Unity.Collections;
using UnityEngine;

namespace Drasario.Vehicle
{
    [GenerateTestsForBurstCompatibility]
    public struct SteeringControl
    {
        /// <summary>
        /// Only bit 1 is used here, for IsDamped.
        /// </summary>
        private BitArray _flags;
        private float _maxAngle;
        private float _angle;
        private float _angleOffset;
        private float _visualAngle;

        private ValueDamper _positionDamper;

        private NativeCurve _maxVelocityCurve;
        private NativeCurve _maxAngleInDegCurve;

        private float _angleOffsetCoefficient;

        #region Property
        public bool IsDamped
        {
            get { return _flags.GetBit(1); }
            set { _flags.SetBit(1, value); }
        }
        public float MaxVelocity
        {
            get { return _positionDamper.MaxVelocity; }
            set { _positionDamper.MaxVelocity = value; }
        }
        public float Velocity
        {
            get { return _positionDamper.Velocity; }
            set { _positionDamper.Velocity = value; }
        }
        public float PositionCommand
        {
            get { return _positionDamper.ValueCommand; }
        }
        public float Position
        {
            get { return _positionDamper.Value; }
            set { _positionDamper.Value = value; }
        }

        /// <summary>
        /// Exact comparison: any nonzero position, however small, counts as active.
        /// </summary>
        public bool IsActive
        {
            get { return Position != 0.0f; }
        }

        public bool IsDeactive
        {
            get { return !IsActive; }
        }

        /// <summary>
        /// Clamped to 0..Constants.Pi_2 in radians; MaxAngleInDeg writes through this setter, so
        /// values from the curve get the same clamp.
        /// </summary>
        public float MaxAngle { get => _maxAngle; set => _maxAngle = Mathf.Clamp(value, 0.0f, Constants.Pi_2); }
        public float MaxAngleInDeg { get => MaxAngle * Constants.RadToDeg; set => MaxAngle = value * Constants.DegToRad; }

        /// <summary>
        /// Angle and AngleOffset are both kept within ±Constants.Pi_2.
        /// </summary>
        public float Angle { get => _angle; internal set => _angle = Mathf.Clamp(value, -Constants.Pi_2, Constants.Pi_2); }
        public float AngleInDeg { get => Angle * Constants.RadToDeg; }

        public float AngleOffset { get => _angleOffset; internal set => _angleOffset = Mathf.Clamp(value, -Constants.Pi_2, Constants.Pi_2); }

        public float VisualAngle { get => _visualAngle; internal set => _visualAngle = value; }

        public float AngleOffsetCoefficient => _angleOffsetCoefficient;

        #endregion Property

        #region Initialisation
        /// <summary>
        /// Resets the damper and clears the flags, so IsDamped starts false; the curves and offset
        /// coefficient arrive later through ApplyData.
        /// </summary>
        public void Init()
        {
            _positionDamper = default(ValueDamper);
            _positionDamper.Init();

            _flags = default(BitArray);
            _maxAngle = 0.0f;
            _angle = 0.0f;
            _angleOffset = 0.0f;
            _visualAngle = 0.0f;
        }

        public void ApplyData(SteeringControlData steeringControlData)
        {
            _positionDamper.ApplyData(steeringControlData.PositionDamperData);
            _maxVelocityCurve = steeringControlData.MaxVelocityCurveNative;
            _maxAngleInDegCurve = steeringControlData.MaxAngleInDegCurveNative;
            _angleOffsetCoefficient = steeringControlData.AngleOffsetCoefficient;
        }

        /// <summary>
        /// Restarts the damper and zeroes the maximum angle and the angle, keeping the offset and
        /// the flags.
        /// </summary>
        public void Start()
        {
            _positionDamper.Start();

            _maxAngle = 0.0f;
            _angle = 0.0f;
        }
        #endregion Initialisation

        /// <summary>
        /// Samples both curves at 0 km/h without moving the position.
        /// </summary>
        public void ClearVelocity()
        {
            SetMaxVelocityFromCurve(0.0f);

            SetMaxAngleInDegFromCurve(0.0f);
        }

        public void Update(float deltaTime, float longitudinalVelocity)
        {
            // The curves are keyed in km/h, so the input velocity is converted before sampling.
            var longitudinalVelocityInKmph = longitudinalVelocity * Constants.MpsToKmph;

            SetMaxVelocityFromCurve(longitudinalVelocityInKmph);

            SetMaxAngleInDegFromCurve(longitudinalVelocityInKmph);

            UpdatePosition(deltaTime);

            UpdateAngle();
        }

        /// <summary>
        /// Returns only the angle values to 0; the damper, flags and curves are left alone.
        /// </summary>
        internal void Reset()
        {
            _maxAngle = 0.0f;
            _angle = 0.0f;
            _angleOffset = 0.0f;
            _visualAngle = 0.0f;
        }

        #region Velocity
        public float GetMaxVelocityFromCurve(float velocityInKmph)
        {
            return _maxVelocityCurve.Evaluate(velocityInKmph);
        }

        public void SetMaxVelocityFromCurve(float velocityInKmph)
        {
            MaxVelocity = GetMaxVelocityFromCurve(velocityInKmph);
        }
        #endregion Velocity

        #region Position

        public void SetControlFromInput(float position)
        {
            _positionDamper.ValueCommand = position;
        }

        private void UpdatePosition(float deltaTime)
        {
            if(IsDamped)
            {
                var positionCurrent = _positionDamper.Value;
                var positionCommand = _positionDamper.ValueCommand;

                // A command on the other side of centre first snaps the position to 0. Mathf.Sign
                // returns 1 for 0, so releasing input from a negative position also snaps to 0,
                // while from a positive position the release goes through the next branch.
                if (positionCurrent != 0.0f && Mathf.Sign(positionCommand) != Mathf.Sign(positionCurrent))
                {
                    _positionDamper.ForceValue(0.0f);
                }
                else
                {
                    // Moving toward centre uses ApplyValueCommand; moving outward uses
                    // UpdateValue.
                    if (Mathf.Abs(positionCommand) <= Mathf.Abs(positionCurrent))
                    {
                        _positionDamper.ApplyValueCommand(deltaTime);
                    }
                    else
                    {
                        _positionDamper.UpdateValue(deltaTime);
                    }
                }
            }
            else
            {
                _positionDamper.ApplyValueCommand(deltaTime);
            }
        }

        #endregion Position

        #region Angle

        public void UpdatePositionFromAngle(float angle)
        {
            _positionDamper.ValueCommand = GetPositionFromAngle(angle);
        }

        /// <summary>
        /// Returns angle divided by the current maximum, clamped to ±1; e.g. a maximum of 0.5 rad
        /// with angle 0.25 gives 0.5, and angle 0.8 gives 1. A maximum at or below
        /// Constants.Epsilon returns 0 instead of dividing.
        /// </summary>
        public float GetPositionFromAngle(float angle)
        {
            var position = 0.0f;

            if (_maxAngle > Constants.Epsilon)
            {
                position = Mathf.Clamp(angle / _maxAngle, -1.0f, 1.0f);
            }

            return position;
        }

        public float GetPositionFromAngle(float angle, float velocityInKmph)
        {
            var position = 0.0f;
            // Uses the curve's maximum at the given speed, converted from degrees to radians, and
            // leaves _maxAngle unchanged.
            var maxAngle = GetMaxAngleInDegFromCurve(velocityInKmph) * Constants.DegToRad;

            if (maxAngle > Constants.Epsilon)
            {
                position = Mathf.Clamp(angle / maxAngle, -1.0f, 1.0f);
            }

            return position;
        }

        public float GetAngleFromPosition(float position)
        {
            return _maxAngle * position;
        }

        public float GetMaxAngleInDegFromCurve(float velocityInKmph)
        {
            return _maxAngleInDegCurve.Evaluate(velocityInKmph);
        }

        public void SetMaxAngleInDegFromCurve(float velocityInKmph)
        {
            MaxAngleInDeg = GetMaxAngleInDegFromCurve(velocityInKmph);
        }

        private void UpdateAngle()
        {
            var angle = 0.0f;
            var position = Position;
                        
            // The plain proportional angle, compared below with the offset-based one.
            var positionAngle = position * _maxAngle;

            if (position >= 0.0f)
            {
                angle = Utils.ClampedIntervalLerp(position, 0.0f, 1.0f, _angleOffset, _maxAngle);

                // If the proportional angle is larger, the angle moves toward it by
                // min(AngleOffsetCoefficient × position, 1); e.g. offset-based 0.2, proportional
                // 0.3, position 0.5 and coefficient 1 give 0.2 + 0.1 × 0.5 = 0.25.
                if (positionAngle > angle)
                {
                    angle += (positionAngle - angle) * Mathf.Min(AngleOffsetCoefficient * position, 1.0f);
                }
            }
            else
            {
                // Mirror of the positive side, using -position for the blend fraction.
                angle = Utils.ClampedIntervalLerp(position, -1.0f, 0.0f, -_maxAngle, _angleOffset);

                if (positionAngle < angle)
                {
                    angle += (positionAngle - angle) * Mathf.Min(AngleOffsetCoefficient * -position, 1.0f);
                }
            }

            Angle = angle;
        }

        #endregion Angle
    }
}
