/*
 * Wraps one measurement name in a Unity-serialized field. EventInfo uses it as a JSON key in
 * ComputeMeasurementJson.
 */
using System;
using UnityEngine;

namespace Drasario.Store.Leaderboard.GameCore.Settings
{
    [Serializable]
    public struct EventMeasurementInfo
    {
        [SerializeField] private string _measurementName;

        public string MeasurementName => _measurementName;

        public EventMeasurementInfo(string measurementName)
        {
            _measurementName = measurementName;
        }
    }
}
