/*
 * Keeps a moving average over the last nine samples, stored in nine fields and written in ring
 * order through switch-based accessors. Each new sample recomputes the mean, minimum, maximum and
 * mean absolute deviation over all nine slots. AddValue with an elapsed time throttles sampling to
 * TimeStep, so calls at varying rates still yield samples at a roughly fixed interval.
 */
using System;
using UnityEngine;

namespace Drasario.Vehicle.DOTS
{
    public struct NativeEngineValueLowPassFilter
    {
        /// <summary>
        /// Must match the number of Value fields and switch cases. GetValue and SetValue throw
        /// IndexOutOfRangeException for any other index.
        /// </summary>
        public const int ORDER = 9;

        /// <summary>
        /// Each slot counts equally, at 1/9 of the mean.
        /// </summary>
        public float Weight;
        public float TimeStep;
        public float ElapsedTime;

        public float Value0;
        public float Value1;
        public float Value2;
        public float Value3;
        public float Value4;
        public float Value5;
        public float Value6;
        public float Value7;
        public float Value8;

        public float FilteredValue;

        public float MinValue;
        public float MaxValue;
        public float DeviationValue;

        public int CurrentValueIndex;

        /// <summary>
        /// TimeStep starts at 0, so the timed AddValue samples on every call until TimeStep is set.
        /// Min and Max hold sentinel extremes until the first FilterValue.
        /// </summary>
        public NativeEngineValueLowPassFilter(float defaultValue)
        {
            Weight = 1.0f / (float)ORDER;
            TimeStep = 0.0f;
            ElapsedTime = 0.0f;

            {
                Value0 = defaultValue;
                Value1 = defaultValue;
                Value2 = defaultValue;
                Value3 = defaultValue;
                Value4 = defaultValue;
                Value5 = defaultValue;
                Value6 = defaultValue;
                Value7 = defaultValue;
                Value8 = defaultValue;
            }
           
            FilteredValue = defaultValue;

            MinValue = float.MaxValue;
            MaxValue = float.MinValue;
            DeviationValue = 0.0f;

            CurrentValueIndex = 0;
        }

        /// <summary>
        /// Unlike the constructor, Clear sets Min and Max to the default value, and it keeps Weight
        /// and TimeStep.
        /// </summary>
        public void Clear(float defaultValue)
        {
            ElapsedTime = 0.0f;

            {
                SetValue(0, defaultValue);
                SetValue(1, defaultValue);
                SetValue(2, defaultValue);
                SetValue(3, defaultValue);
                SetValue(4, defaultValue);
                SetValue(5, defaultValue);
                SetValue(6, defaultValue);
                SetValue(7, defaultValue);
                SetValue(8, defaultValue);
            }

            FilteredValue = defaultValue;

            MinValue = defaultValue;
            MaxValue = defaultValue;
            DeviationValue = 0.0f;

            CurrentValueIndex = 0;
        }

        /// <summary>
        /// All nine slots are always included, even those still holding the default. After a clear
        /// to 0, one sample of 900 gives a mean of 100.
        /// </summary>
        private void FilterValue()
        {
            var filteredValue = 0.0f;
            var min = float.MaxValue;
            var max = float.MinValue;
            {
                var value = this.GetValue(0);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(1);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(2);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(3);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(4);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(5);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(6);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(7);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);

                value = this.GetValue(8);
                filteredValue += Weight * value;
                min = Mathf.Min(min, value);
                max = Mathf.Max(max, value);
            }

            FilteredValue = filteredValue;

            MinValue = min;
            MaxValue = max;

            // Mean absolute deviation from the new mean. In the example above, eight slots differ
            // by 100 and one by 800, giving 1600 / 9 ≈ 177.8.
            var deviationValue = 0.0f;
            {
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(0));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(1));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(2));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(3));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(4));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(5));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(6));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(7));
                deviationValue += Weight * Mathf.Abs(filteredValue - this.GetValue(8));
            }

            DeviationValue = deviationValue;
        }

        public void AddValue(float value)
        {
            // The index advances before writing, so the first sample after a reset lands in slot
            // 1. Slot order does not affect the mean.
            CurrentValueIndex = (CurrentValueIndex + 1) % ORDER;

            SetValue(CurrentValueIndex, value);
            FilterValue();
        }

        /// <summary>
        /// At most one sample is taken per call, and the leftover time carries over. With a step of
        /// 0.02 and calls of 0.015, the second call samples and keeps 0.01. A call longer than
        /// several steps still adds one sample, and the remainder triggers sampling on the
        /// following calls.
        /// </summary>
        public void AddValue(float value, float elapsedTime)
        {
            ElapsedTime += elapsedTime;

            if (ElapsedTime >= TimeStep)
            {
                ElapsedTime -= TimeStep;
                AddValue(value);
            }
        }

        /// <summary>
        /// Maps an index to its field. The ring order exists only through this switch and SetValue.
        /// </summary>
        private float GetValue(int index)
        {
            switch (index)
            {
                case 0:
                    return Value0;

                case 1:
                    return Value1;

                case 2:
                    return Value2;

                case 3:
                    return Value3;

                case 4:
                    return Value4;

                case 5:
                    return Value5;

                case 6:
                    return Value6;

                case 7:
                    return Value7;

                case 8:
                    return Value8;

                default:
                throw new IndexOutOfRangeException();
            }
        }

        private void SetValue(int index, float value)
        {
            switch (index)
            {
                case 0:
                    Value0 = value;
                    break;

                case 1:
                    Value1 = value;
                    break;

                case 2:
                    Value2 = value;
                    break;

                case 3:
                    Value3 = value;
                    break;

                case 4:
                    Value4 = value;
                    break;

                case 5:
                    Value5 = value;
                    break;

                case 6:
                    Value6 = value;
                    break;

                case 7:
                    Value7 = value;
                    break;

                case 8:
                    Value8 = value;
                    break;

                default:
                throw new IndexOutOfRangeException();
            }
        }
    }
}
