/*
 * Describes a game event: its name, a list of dimension pairs and two measurement names, set by
 * Unity serialization or the constructor. The two Compute methods build JSON text by plain string
 * concatenation. Keys are quoted but not escaped, and values are inserted exactly as given.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    [Serializable]
    public struct EventInfo
    {
        [SerializeField] private string _eventName;
        [SerializeField] private List<EventDimensionInfo> _dimensions;
        [SerializeField] private EventMeasurementInfo _measurementStat;
        [SerializeField] private EventMeasurementInfo _measurementContext;

        public string EventName => _eventName;
        public EventMeasurementInfo MeasurementStat => _measurementStat;
        public EventMeasurementInfo MeasurementContext => _measurementContext;
        public List<EventDimensionInfo> Dimensions => _dimensions;

        public string ComputeDimensionJson()
        {
            string result = "{";
            int totalPartners = _dimensions.Count;
            for (int i = 0; i < totalPartners; i++)
            {
                EventDimensionInfo dimensionInfo = _dimensions[i];
                // The value is appended as-is, so a string value must already carry its quotes:
                // pairs ("mode", "\"ranked\"") and ("level", "3") give
                // {"mode":"ranked","level":3}.
                result += "\"" + dimensionInfo.DimensionKey + "\":" + dimensionInfo.DimensionValue;
                // Commas go only between members, so an empty list yields "{}".
                if (i < totalPartners - 1)
                {
                    result += ",";
                }
            }
            result += "}";
            return result;
        }

        public string ComputeMeasurementJson(string value, string context)
        {
            // With names Score and Context, value "120" and context "1" give {"Score":120,
            // "Context":1}, with both arguments inserted raw.
            return "{\""
                + _measurementStat.MeasurementName + "\":" + value + ", \""
                + _measurementContext.MeasurementName + "\":" + context + "}";
        }

        public EventInfo(string eventName,
            List<EventDimensionInfo> dimensions,
            EventMeasurementInfo measurementStat,
            EventMeasurementInfo measurementContext)
        {
            _eventName = eventName;
            _dimensions = dimensions;
            _measurementStat = measurementStat;
            _measurementContext = measurementContext;
        }
    }
}
