/*
 * Stores the two velocity sensor assets to use, one for the metric system and one for the imperial
 * system. Either may be left empty.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class VelocityInCurrentSystemSensorAsset : ScriptableSensorAsset
    {
        #region Properties
        public VelocitySensorAsset MetricSensorAsset => _metricSensorAsset;
        public VelocitySensorAsset ImperialSensorAsset => _imperialSensorAsset;
        #endregion

        #region Members
        [SerializeField]
        private VelocitySensorAsset _metricSensorAsset = default;
        [SerializeField]
        private VelocitySensorAsset _imperialSensorAsset = default;
        #endregion
    }
}
