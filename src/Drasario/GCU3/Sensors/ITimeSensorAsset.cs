/*
 * Abstract sensor asset that holds the serialized time unit ITimeSensor reads in Setup.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public abstract class ITimeSensorAsset : ScriptableSensorAsset
    {
        #region Properties -----------------------------------------------------------

        public SensorTimeUnit TimeUnit => _timeUnit;

        #endregion

        #region Members ---------------------------------------------------------------

        [SerializeField]
        private SensorTimeUnit _timeUnit;
        
        /// <summary>
        /// Unity stores this enum as its integer value, so reordering members changes what saved
        /// assets select.
        /// </summary>
        public enum SensorTimeUnit
        {
            Tick,
            Second,
            Minute
        }

        #endregion Members:
    }
}
