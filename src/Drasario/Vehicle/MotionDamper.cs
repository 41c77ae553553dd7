/*
 * Smooths and predicts a vehicle's motion from a fixed-size ring buffer of recent samples, each a
 * time, an acceleration, a velocity, a yaw velocity, a position and up and forward vectors. Clear
 * seeds every slot with a default motion. TryAddMotion then writes samples in order, refusing any
 * sample older than the newest one. TryExtrapolateMotion averages all slots with equal weight
 * 1/Order and projects the average to a requested time. It blends the result into the given
 * LiteMotion. The buffer reports IsValid only once the write index has wrapped back to the first
 * slot.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class MotionDamper
    {
        /// <summary>
        /// Set once the write index wraps to 0; only Clear sets it back to false.
        /// </summary>
        bool _isValid;
        float _accelerationCoefficient = 1;
        float _weight;

        ulong[] _timeArray;
        Vector3[] _accelerationArray;
        Vector3[] _velocityArray;
        float[] _yawVelocityArray;
        Vector3[] _positionArray;
        Vector3[] _upVectorArray;
        Vector3[] _forwardVectorArray;

        /// <summary>
        /// Slot of the newest sample; the next sample goes into the slot after it, wrapping at
        /// Order.
        /// </summary>
        int _index;

        internal MotionDamper(int order)
        {
            Order = order;
        }

        public bool IsValid => _isValid;
        public bool IsEmpty => !_isValid && _index == 0;
        public float Weight => _weight;
        /// <summary>
        /// The length of the position array defines Order. Setting it reallocates every array,
        /// which drops the stored samples, and recomputes the weight as 1/Order.
        /// </summary>
        public int Order { get => _positionArray.Length; set => SetOrder(value); }
        /// <summary>
        /// Negative values are clamped to 0, which removes the acceleration term from
        /// extrapolation.
        /// </summary>
        public float AccelerationCoefficient { get => _accelerationCoefficient; set => _accelerationCoefficient = Mathf.Max(0, value); }

        public void Destroy()
        {
            _timeArray = null;
            _accelerationArray = null;
            _velocityArray = null;
            _yawVelocityArray = null;
            _positionArray = null;
            _upVectorArray = null;
            _forwardVectorArray = null;
        }


        /// <summary>
        /// Only Order is written; the stored samples are not.
        /// </summary>
        public void SerializeDescription(SerializationWriter writer) => writer.Write(Order);
        public void DeserializeDescription(SerializationReader reader) => Order = reader.ReadInt32();
        public void DeserializeOutdatedDescription(SerializationReader reader) => Order = reader.ReadInt32();

        void SetOrder(int value)
        {
            _timeArray = new ulong[value];
            _accelerationArray = new Vector3[value];
            _velocityArray = new Vector3[value];
            _yawVelocityArray = new float[value];
            _positionArray = new Vector3[value];
            _upVectorArray = new Vector3[value];
            _forwardVectorArray = new Vector3[value];
            _weight = 1f / value;
        }

        /// <summary>
        /// Every slot gets time 0, zero acceleration and the default motion's values. Averages
        /// taken before the buffer fills therefore mix in these defaults.
        /// </summary>
        public void Clear(LiteMotion defaultLiteMotion)
        {
            _isValid = false;
            for (int i = 0; i < Order; i++)
            {
                _timeArray[i] = 0;
                _accelerationArray[i] = Vector3.zero;
                _velocityArray[i] = defaultLiteMotion.Velocity;
                _yawVelocityArray[i] = defaultLiteMotion.YawVelocity;
                _positionArray[i] = defaultLiteMotion.Position;
                _upVectorArray[i] = defaultLiteMotion.UpVector;
                _forwardVectorArray[i] = defaultLiteMotion.ForwardVector;
            }
            _index = 0;
        }

        /// <summary>
        /// With Order 3 after Clear, successive adds write slots 1, 2 and 0, and the third add sets
        /// _isValid. The interval is the new time minus the newest stored time. When the sample is
        /// rejected, the interval is float.MinValue.
        /// </summary>
        public bool TryAddMotion(Vector3 acceleration, LiteMotion motion, ulong time, out float timeIntervalBetweenMotions)
        {
            for (int i = 0; i < Order; i++)
            {
                if (_timeArray[_index] > time)
                {
                    timeIntervalBetweenMotions = float.MinValue;
                    return false;
                }
            }

            float previousTime = _timeArray[_index];

            _index = ++_index != Order ? _index : 0;
            _timeArray[_index] = time;
            _accelerationArray[_index] = acceleration;
            _velocityArray[_index] = motion.Velocity;
            _yawVelocityArray[_index] = motion.YawVelocity;
            _positionArray[_index] = motion.Position;
            _upVectorArray[_index] = motion.UpVector;
            _forwardVectorArray[_index] = motion.ForwardVector;

            if (_index == 0)
            {
                _isValid = true;
            }

            timeIntervalBetweenMotions = time - previousTime;

            return true;
        }

        public bool TryExtrapolateMotion(ref LiteMotion motion, ulong time, float maxDeltaTime, out float averageDeltaTime, float positionLerpCoefficient = 1, float rotationLerpCoefficient = 1)
        {
            averageDeltaTime = 0;
            Vector3 averageAcceleration = Vector3.zero;
            Vector3 averageVelocity = Vector3.zero;
            float averageYawVelocity = 0;
            Vector3 averagePosition = Vector3.zero;
            Vector3 averageUpVector = Vector3.zero;
            Vector3 averageForwardVector = Vector3.zero;

            for (int i = 0; i < Order; i++)
            {
                // The ulong difference wraps when a sample is later than time, and the cast to
                // long turns it into a negative value. For example, time 1000 and sample 1500 give
                // -500, which contributes -0.5 × weight.
                long localDeltaTime = (long)(time - _timeArray[i]);
                averageDeltaTime += _weight * localDeltaTime / 1000f;
                averageAcceleration += _weight * _accelerationArray[i];
                averageVelocity += _weight * _velocityArray[i];
                averagePosition += _weight * _positionArray[i];
                averageYawVelocity += _weight * _yawVelocityArray[i];
                // Up and forward are summed without weight because they are normalized afterwards,
                // and a common weight would not change their direction.
                averageUpVector += _upVectorArray[i];
                averageForwardVector += _forwardVectorArray[i];
            }

            // Rejects when the mean sample age reaches maxDeltaTime in magnitude. A negative
            // maxDeltaTime turns this check off.
            if (Mathf.Abs(averageDeltaTime) >= maxDeltaTime && maxDeltaTime >= 0)
            {
                IDrasarioLogger.LogError<VehicleRuntimeTags.MotionDamper>("LocalTime: " + time + " DamperDeltaTime ( " + averageDeltaTime + ") >= maxDeltaTime ( " + maxDeltaTime + " )");
                return false;
            }

            if (averageDeltaTime < 0 && (float)time == 0)
            {
                return false;
            }

            averageUpVector.Normalize();
            // Removes the up component from forward, so LookRotation receives perpendicular axes.
            averageForwardVector -= averageUpVector * averageForwardVector.DotProduct(averageUpVector);
            averageForwardVector.Normalize();

            Quaternion previousRotation = motion.Rotation;
            Vector3 averageAngularVelocity = averageUpVector * averageYawVelocity;
            Quaternion extrapolatedRotation = Quaternion.LookRotation(averageForwardVector, averageUpVector);
            if (Mathf.Abs(averageYawVelocity) > Constants.Epsilon)
            {
                // Turns the averaged orientation about the averaged up vector by yaw × mean age.
                // For example, 0.5 rad/s over 0.2 s is 0.1 rad, about 5.73°.
                extrapolatedRotation = Quaternion.AngleAxis(averageYawVelocity * averageDeltaTime * Constants.RadToDeg, averageUpVector) * extrapolatedRotation;
            }
            // A coefficient of 1 takes the extrapolated rotation or position, and 0 keeps the
            // incoming one. Velocity and angular velocity are always replaced by the averages.
            Quaternion averageRotation = Quaternion.Slerp(previousRotation, extrapolatedRotation, rotationLerpCoefficient);

            motion.Rotation = averageRotation;
            motion.AngularVelocity = averageAngularVelocity;

            // Adds velocity × dt plus coefficient × sign(dt) × acceleration × dt². The sign factor
            // keeps the acceleration term's direction when dt is negative. For example, v = (10,
            // 0, 0) with zero acceleration over 0.1 moves the position 1 along x.
            averagePosition += _accelerationCoefficient * Mathf.Sign(averageDeltaTime) * averageAcceleration * averageDeltaTime.Square() + averageVelocity * averageDeltaTime;
            Vector3 extrapolatedPosition = Vector3.Lerp(motion.Position, averagePosition, positionLerpCoefficient);
            motion.Position = extrapolatedPosition;
            motion.Velocity = averageVelocity;

            return true;
        }
    }
}
