/*
 * A ScriptableObject asset that holds serialized timeline items, plus a factory that copies them
 * into a new native ControlInputsTimeline.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Collections;

namespace Drasario.Vehicle
{
    public class ControlInputsTimelineData : ScriptableObject
    {
        [SerializeField]
        List<ControlInputsTimelineItem> _controlInputsTimelineItems = new List<ControlInputsTimelineItem>();

        /// <summary>
        /// Returns the asset's own list, so changes made through it alter the asset's in-memory
        /// data.
        /// </summary>
        public List<ControlInputsTimelineItem> GetControlInputsTimelineItems()
        {
            return _controlInputsTimelineItems;
        }

        /// <summary>
        /// Items are added in list order with a minimum time of zero. TryAddInput's result is
        /// ignored, so negative or repeated times are logged and dropped. The caller owns the
        /// returned timeline and must Dispose it.
        /// </summary>
        public static ControlInputsTimeline CreateInstance(ControlInputsTimelineData controlInputsTimelineData, Allocator allocator)
        {
            ControlInputsTimeline timeline = new ControlInputsTimeline(0f, allocator);

            foreach (var item in controlInputsTimelineData.GetControlInputsTimelineItems())
            {
                timeline.TryAddInput(item.TriggerTime, item.InputControllerMotion);
            }

            return timeline;
        }
    }
}
