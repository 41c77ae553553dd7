/*
 * Keeps a list of control inputs in native memory and returns the one that is due next.
 * TryAddInput appends an item only when its trigger time is at least the minimum and is not
 * already present. GetNextItem scans the stored items from the start. Dispose releases the list;
 * Clear empties it and leaves it usable.
 */
using System;
using UnityEngine;

using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Burst;


namespace Drasario.Vehicle
{
    /// <summary>
    /// Marked serializable so lists of these items can be edited and saved in a ScriptableObject
    /// asset.
    /// </summary>
    [Serializable]
    public struct ControlInputsTimelineItem
    {
        [SerializeField]
        float _triggerTime;
        [SerializeField]
        InputControllerMotion _inputControllerMotion;

        public ControlInputsTimelineItem(float triggerTime, InputControllerMotion inputControllerMotion)
        {
            _triggerTime = triggerTime;
            _inputControllerMotion = inputControllerMotion;
        }

        public float TriggerTime => _triggerTime;
        public InputControllerMotion InputControllerMotion => _inputControllerMotion;
    }

    public struct ControlInputsTimeline
    {
        /// <summary>
        /// Lowest trigger time TryAddInput accepts. The constructor clamps it to zero or more,
        /// Clear resets it to zero, and nothing else changes it.
        /// </summary>
        private float _minNewTriggerTime;

        /// <summary>
        /// Items are kept in the order they were added; nothing here sorts them.
        /// </summary>
        private NativeList<ControlInputsTimelineItem> _timelineItems;

        public ControlInputsTimeline(float minTriggerTime, Allocator allocator)
        {
            _minNewTriggerTime = math.max(0f, minTriggerTime);
            _timelineItems = new NativeList<ControlInputsTimelineItem>(allocator);
        }

        public bool TryAddInput(float triggerTime, InputControllerMotion inputControllerMotion)
        {
            // Duplicates are found by exact float equality, so 1.0 and 1.0001 are both accepted.
            // This temporary copy of the times exists only for the Contains call and is disposed
            // before either return.
            NativeArray<float> triggerTimes = new NativeArray<float>(_timelineItems.Length, Allocator.Temp);
            for (int i = 0, count = _timelineItems.Length; i < count; ++i)
            {
                var timelineItem = _timelineItems[i];
                triggerTimes[i] = timelineItem.TriggerTime;
            }

            bool triggerTimesContains = triggerTimes.Contains(triggerTime);

            triggerTimes.Dispose();

            // Both failures return false: a time below the minimum logs an error, and a repeated
            // time logs a warning.
            if (triggerTime >= _minNewTriggerTime)
            {
                if (!triggerTimesContains)
                {
                    _timelineItems.Add(new ControlInputsTimelineItem(triggerTime, inputControllerMotion));
                    return true;
                }
                else
                {
                    Debug.LogWarning("Timeline.TryAddInput: Component.TryAddInput: Fail to add input at time " + triggerTime + ": already got an item at this time");
                }
            }
            else
            {
                Debug.LogError("Timeline.TryAddInput: Component.TryAddInput: Fail to add input at time " + triggerTime + ": inferior to _minNewTriggerTime (" + _minNewTriggerTime + ")");
            }

            return false;
        }

        /// <summary>
        /// Returns the first stored item whose trigger time is at or after currentTime, or the last
        /// item if there is none. With times 1, 2, 5: currentTime 3 passes 1 and 2 and stops at 5;
        /// currentTime 2 stops at 2, since equality ends the loop; currentTime 6 runs off the end
        /// and gets 5. The scan follows stored order, so the result is the next item only if items
        /// were added in ascending time. The list needs at least one item.
        /// </summary>
        public ControlInputsTimelineItem GetNextItem(float currentTime)
        {
            int index = 0;
            ControlInputsTimelineItem inputSetting = _timelineItems[0];
            while (currentTime > inputSetting.TriggerTime)
            {
                index++;
                if (index < _timelineItems.Length)
                {
                    inputSetting = _timelineItems[index];
                }
                else
                {
                    index = _timelineItems.Length - 1;
                    inputSetting = _timelineItems[index];
                    break;
                }
            }

            return inputSetting;
        }

        public void Clear()
        {
            _minNewTriggerTime = 0;
            _timelineItems.Clear();
        }

        /// <summary>
        /// Frees the native list; whoever creates a timeline must dispose it.
        /// </summary>
        public void Dispose()
        {
            _timelineItems.Dispose();
        }
    }
}
