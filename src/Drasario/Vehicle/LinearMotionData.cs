/*
 * Holds one vehicle's straight-line motion results: a loaded-engine measure, six braking measures,
 * a longitudinal velocity and an unloaded-engine deceleration. Instances are filled in one of
 * three ways: the full constructor, Deserialize on a parameterless instance, or Set, Clone and
 * Lerp from other instances. Deserialize, Set and Lerp all write into the existing measure objects
 * rather than replacing them, so every measure field must be non-null when they run. Destroy nulls
 * those fields, so none of the three can be used again on that instance afterwards.
 */
using Drasario.Common;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
    public class LinearMotionData : IData
    {
        /// <summary>
        /// Each getter returns the stored measure reference itself, so a caller that changes the
        /// returned object changes this instance.
        /// </summary>
        [ShowSubObjects]
        public LinearMotionMeasure LoadedEngineMeasure => _loadedEngineMeasure;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering0_00 => _maxBrakingMeasureWithSteering0_00;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering0_20 => _maxBrakingMeasureWithSteering0_20;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering0_40 => _maxBrakingMeasureWithSteering0_40;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering0_60 => _maxBrakingMeasureWithSteering0_60;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering0_80 => _maxBrakingMeasureWithSteering0_80;
        [ShowSubObjects]
        public LinearMotionMeasure MaxBrakingMeasureWithSteering1_00 => _maxBrakingMeasureWithSteering1_00;

        /// <summary>
        /// The constructor copies this value from the loaded-engine measure, but Deserialize reads
        /// it from the stream as a separate value, so the two can differ after loading.
        /// </summary>
        public float LongitudinalVelocity => _longitudinalVelocity;
        public float UnloadedEngineDeceleration
        {
            get => _unloadedEngineDeceleration;
            // Code outside the assembly can read this value but cannot change it.
            internal set => _unloadedEngineDeceleration = value;
        }

        [DtdSerializeField]
        private float _longitudinalVelocity;

        [DtdSerializeField]
        private LinearMotionMeasure _loadedEngineMeasure = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering0_00 = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering0_20 = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering0_40 = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering0_60 = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering0_80 = new LinearMotionMeasure(),
            _maxBrakingMeasureWithSteering1_00 = new LinearMotionMeasure();

        [DtdSerializeField]
        private float _unloadedEngineDeceleration;

        public LinearMotionData() { }

        public LinearMotionData(LinearMotionMeasure loadedEngineMeasure,
            LinearMotionMeasure maxBrakingMeasureWithSteering0_00,
            LinearMotionMeasure maxBrakingMeasureWithSteering0_20,
            LinearMotionMeasure maxBrakingMeasureWithSteering0_40,
            LinearMotionMeasure maxBrakingMeasureWithSteering0_60,
            LinearMotionMeasure maxBrakingMeasureWithSteering0_80,
            LinearMotionMeasure maxBrakingMeasureWithSteering1_00,
            float unloadedEngineDeceleration)
        {
            // This reads from loadedEngineMeasure first, so a null argument throws here before any
            // field is assigned.
            _longitudinalVelocity = loadedEngineMeasure.LongitudinalVelocity;
            // The arguments are stored by reference, not copied, so later changes the caller makes
            // to these measures show up in this instance.
            _loadedEngineMeasure = loadedEngineMeasure;
            _maxBrakingMeasureWithSteering0_00 = maxBrakingMeasureWithSteering0_00;
            _maxBrakingMeasureWithSteering0_20 = maxBrakingMeasureWithSteering0_20;
            _maxBrakingMeasureWithSteering0_40 = maxBrakingMeasureWithSteering0_40;
            _maxBrakingMeasureWithSteering0_60 = maxBrakingMeasureWithSteering0_60;
            _maxBrakingMeasureWithSteering0_80 = maxBrakingMeasureWithSteering0_80;
            _maxBrakingMeasureWithSteering1_00 = maxBrakingMeasureWithSteering1_00;
            _unloadedEngineDeceleration = unloadedEngineDeceleration;
        }

        #region Serialization

        /// <summary>
        /// The field order here must match the writer exactly. The loaded engine measure and all six
        /// braking measures are read in steering order.
        /// </summary>
        public void Deserialize(SerializationReader reader)
        {
            _longitudinalVelocity = reader.ReadSingle();

            // Each call fills the existing measure in place and reads its fields in the order
            // given by that measure's own Deserialize.
            _loadedEngineMeasure.Deserialize(reader);
            _maxBrakingMeasureWithSteering0_00.Deserialize(reader);
            _maxBrakingMeasureWithSteering0_20.Deserialize(reader);
            _maxBrakingMeasureWithSteering0_40.Deserialize(reader);
            _maxBrakingMeasureWithSteering0_60.Deserialize(reader);
            _maxBrakingMeasureWithSteering0_80.Deserialize(reader);
            _maxBrakingMeasureWithSteering1_00.Deserialize(reader);

            _unloadedEngineDeceleration = reader.ReadSingle();
        }

        #endregion

        /// <summary>
        /// Only the measure references are released; both float fields keep their values.
        /// </summary>
        public void Destroy()
        {
            _loadedEngineMeasure = null;
            _maxBrakingMeasureWithSteering0_00 = null;
            _maxBrakingMeasureWithSteering0_20 = null;
            _maxBrakingMeasureWithSteering0_40 = null;
            _maxBrakingMeasureWithSteering0_60 = null;
            _maxBrakingMeasureWithSteering0_80 = null;
            _maxBrakingMeasureWithSteering1_00 = null;
        }

        /// <summary>
        /// Values are copied field by field into this instance's own measures, so the two instances
        /// share no measure objects afterwards. Both instances must still have all their measures.
        /// </summary>
        public void Set(LinearMotionData motionData)
        {
            _longitudinalVelocity = motionData._longitudinalVelocity;

            _loadedEngineMeasure.Set(motionData._loadedEngineMeasure);
            _maxBrakingMeasureWithSteering0_00.Set(motionData._maxBrakingMeasureWithSteering0_00);
            _maxBrakingMeasureWithSteering0_20.Set(motionData._maxBrakingMeasureWithSteering0_20);
            _maxBrakingMeasureWithSteering0_40.Set(motionData._maxBrakingMeasureWithSteering0_40);
            _maxBrakingMeasureWithSteering0_60.Set(motionData._maxBrakingMeasureWithSteering0_60);
            _maxBrakingMeasureWithSteering0_80.Set(motionData._maxBrakingMeasureWithSteering0_80);
            _maxBrakingMeasureWithSteering1_00.Set(motionData._maxBrakingMeasureWithSteering1_00);

            _unloadedEngineDeceleration = motionData._unloadedEngineDeceleration;
        }

        /// <summary>
        /// Every field is interpolated on its own with the same coefficient, and Mathf.Lerp clamps
        /// it to 0..1. For example, velocities 20 and 30 with a coefficient of 0.25 give 22.5, and
        /// a coefficient of 1.5 gives 30.
        /// </summary>
        public void Lerp(LinearMotionData previousMotionData, LinearMotionData nextMotionData, float coefficient)
        {
            _longitudinalVelocity =
                Mathf.Lerp(previousMotionData._longitudinalVelocity, nextMotionData._longitudinalVelocity, coefficient);

            _loadedEngineMeasure.Lerp(previousMotionData._loadedEngineMeasure, nextMotionData._loadedEngineMeasure,
                coefficient);
            _maxBrakingMeasureWithSteering0_00.Lerp(previousMotionData._maxBrakingMeasureWithSteering0_00,
                nextMotionData._maxBrakingMeasureWithSteering0_00, coefficient);
            _maxBrakingMeasureWithSteering0_20.Lerp(previousMotionData._maxBrakingMeasureWithSteering0_20,
                nextMotionData._maxBrakingMeasureWithSteering0_20, coefficient);
            _maxBrakingMeasureWithSteering0_40.Lerp(previousMotionData._maxBrakingMeasureWithSteering0_40,
                nextMotionData._maxBrakingMeasureWithSteering0_40, coefficient);
            _maxBrakingMeasureWithSteering0_60.Lerp(previousMotionData._maxBrakingMeasureWithSteering0_60,
                nextMotionData._maxBrakingMeasureWithSteering0_60, coefficient);
            _maxBrakingMeasureWithSteering0_80.Lerp(previousMotionData._maxBrakingMeasureWithSteering0_80,
                nextMotionData._maxBrakingMeasureWithSteering0_80, coefficient);
            _maxBrakingMeasureWithSteering1_00.Lerp(previousMotionData._maxBrakingMeasureWithSteering1_00,
                nextMotionData._maxBrakingMeasureWithSteering1_00, coefficient);

            _unloadedEngineDeceleration = Mathf.Lerp(previousMotionData._unloadedEngineDeceleration,
                nextMotionData._unloadedEngineDeceleration, coefficient);
        }

        /// <summary>
        /// The argument must be a LinearMotionData: any other type makes the as-cast return null,
        /// and Set then throws when it reads that null's fields.
        /// </summary>
        public void Clone(IData data)
        {
            var linearMotionMeasure = data as LinearMotionData;
            Set(linearMotionMeasure);
        }
    }
}
