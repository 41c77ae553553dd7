/*
 * Converts between discrete assist setting indices and the float adjustment values stored for
 * braking and drift. Index-to-value clamps out-of-range indices to the first or last entry, while
 * value-to-index returns the entry nearest to the value. Both log an error and return 0 when the
 * list is empty.
 */
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.RaceSettings
{
    public class AssistanceAdjustmentSettings : ScriptableObject
    {
        [SerializeField] private List<float> _brakeAdjustments = new() { 0, 0.4f, 0.8f, 1 };
        [SerializeField] private List<float> _driftAdjustments = new() { 0, 0.4f, 0.8f, 1 };

        public float GetBrakingValue(in int brakeIndex) => GetAdjustmentFromIndex(in brakeIndex, _brakeAdjustments);
        public float GetDriftValue(in int driftIndex) => GetAdjustmentFromIndex(in driftIndex, _driftAdjustments);

        public int GetBrakingIndex(in float brakeValue) => GetAdjustmentIndex(in brakeValue, _brakeAdjustments);
        public int GetDriftIndex(in float driftValue) => GetAdjustmentIndex(in driftValue, _driftAdjustments);

        private static float GetAdjustmentFromIndex(in int index, in IReadOnlyList<float> adjustmentsList)
        {
            var count = adjustmentsList.Count;

            if (count == 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Settings are empty. return 0");
                return 0;
            }

            if (index < 0)
            {
                return adjustmentsList[0];
            }
            
            // With the defaults, index 7 gives 1 and index -2 gives 0.
            return index >= count ? adjustmentsList[^1] : adjustmentsList[index];
        }

        private static int GetAdjustmentIndex(in float value, in IReadOnlyList<float> adjustmentsList)
        {
            var count = adjustmentsList.Count;

            if (count == 0)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Settings are empty. return 0");
                return 0;
            }
            
            var currentMinIndex = -1;
            var currentMinValue = float.MaxValue;

            for (var i = 0; i < count; i++)
            {
                var distance = Mathf.Abs(adjustmentsList[i] - value);
                
                // Only a strict improvement is kept, so on a tie the lower index wins. The value
                // 0.6 against 0, 0.4, 0.8, 1 has distances 0.6, 0.2, 0.2, 0.4 and returns 1.
                if(distance >= currentMinValue)
                    continue;

                currentMinValue = distance;
                currentMinIndex = i;
            }

            // Reached only when no distance falls below float.MaxValue, for example with infinite
            // entries or values; the first index is then used.
            if (currentMinIndex < 0)
            {
                return 0;
            }
            
            return currentMinIndex;
        }
    }
}
