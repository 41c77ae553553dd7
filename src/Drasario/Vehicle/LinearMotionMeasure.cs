/*
 * Describes one straight-line motion sample: the steering position, elapsed time, local
 * acceleration, starting and current longitudinal velocity, and distance. Instances are filled by
 * Deserialize, by Set or Clone from another instance, or by Lerp between two instances, and each
 * of these writes every field in place. The lateral and longitudinal accelerations are read from
 * the x and z parts of the local acceleration.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class LinearMotionMeasure : IData
    {
        public float SteeringPosition { get => _steeringPosition; set => _steeringPosition = value; }
        public float ElapsedTime { get => _elapsedTime; set => _elapsedTime = value; }
        public Vector3 LocalAcceleration { get => _localAcceleration; set => _localAcceleration = value; }
        /// <summary>
        /// Lateral means the x component and longitudinal means the z component of the stored local
        /// acceleration.
        /// </summary>
        public float LateralAcceleration => _localAcceleration.x;
        public float LongitudinalAcceleration => _localAcceleration.z;

        public float InitialLongitudinalVelocity
        {
            get => _initialLongitudinalVelocity;
            set => _initialLongitudinalVelocity = value;
        }

        public float LongitudinalVelocity { get => _longitudinalVelocity; set => _longitudinalVelocity = value; }
        public float Distance { get => _distance; set => _distance = value; }

        [DtdSerializeField]
        private float _steeringPosition;
        
        [DtdSerializeField]
        private float _elapsedTime;
        
        [DtdSerializeField]
        private Vector3 _localAcceleration = Vector3.zero;
        
        [DtdSerializeField]
        private float _initialLongitudinalVelocity;
        
        [DtdSerializeField]
        private float _longitudinalVelocity;
        
        /// <summary>
        /// Distance starts at float.MaxValue rather than zero, so a measure that has not been
        /// filled reports the largest possible distance.
        /// </summary>
        [DtdSerializeField]
        private float _distance = float.MaxValue;

        public LinearMotionMeasure() { }

        /// <summary>
        /// Only the elapsed time is set; every other field keeps its initializer value.
        /// </summary>
        public LinearMotionMeasure(float elapsedTime)
        {
            _elapsedTime = elapsedTime;
        }

        #region Serialization

        /// <summary>
        /// The order must match the writer. The steering position is stored between velocity and
        /// distance.
        /// </summary>
        public void Deserialize(SerializationReader reader)
        {
            // The float fields are read one after another and the vector is read in the middle, so
            // adding or moving a field here changes where each later value is read from the
            // stream.
            _elapsedTime = reader.ReadSingle();
            _localAcceleration.Deserialize(reader);
            _initialLongitudinalVelocity = reader.ReadSingle();
            _longitudinalVelocity = reader.ReadSingle();
            _steeringPosition = reader.ReadSingle();
            _distance = reader.ReadSingle();
        }

        #endregion

        /// <summary>
        /// All six fields are copied. Vector3 is a struct, so the acceleration is copied by value
        /// and not shared with the source.
        /// </summary>
        public void Set(LinearMotionMeasure motionMeasure)
        {
            _steeringPosition = motionMeasure._steeringPosition;
            _elapsedTime = motionMeasure._elapsedTime;
            _localAcceleration = motionMeasure._localAcceleration;
            _initialLongitudinalVelocity = motionMeasure._initialLongitudinalVelocity;
            _longitudinalVelocity = motionMeasure._longitudinalVelocity;
            _distance = motionMeasure._distance;
        }

        /// <summary>
        /// Each field, including the steering position, is interpolated with the clamped Mathf.Lerp
        /// or Vector3.Lerp. With a coefficient of 0 the result equals the previous measure, and
        /// with 1 it equals the next.
        /// </summary>
        public void Lerp(LinearMotionMeasure previousMotionMeasure, LinearMotionMeasure nextMotionMeasure, float coefficient)
        {
            _steeringPosition = Mathf.Lerp(previousMotionMeasure._steeringPosition, nextMotionMeasure._steeringPosition, coefficient);
            _elapsedTime = Mathf.Lerp(previousMotionMeasure._elapsedTime, nextMotionMeasure._elapsedTime, coefficient);
            _localAcceleration = Vector3.Lerp(previousMotionMeasure._localAcceleration, nextMotionMeasure._localAcceleration, coefficient);
            _initialLongitudinalVelocity = Mathf.Lerp(previousMotionMeasure._initialLongitudinalVelocity, nextMotionMeasure._initialLongitudinalVelocity, coefficient);
            _longitudinalVelocity = Mathf.Lerp(previousMotionMeasure._longitudinalVelocity, nextMotionMeasure._longitudinalVelocity, coefficient);
            _distance = Mathf.Lerp(previousMotionMeasure._distance, nextMotionMeasure._distance, coefficient);
        }

        public void Clone(IData data)
        {
            // Passing anything other than a LinearMotionMeasure gives null here, and Set then
            // throws when it reads the null's fields.
            var linearMotionMeasure = data as LinearMotionMeasure;
            Set(linearMotionMeasure);
        }
    }
}
