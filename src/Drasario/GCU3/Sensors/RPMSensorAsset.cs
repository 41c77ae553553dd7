/*
 * Stores which engine rpm metric an RPMSensor reads.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class RPMSensorAsset : ScriptableSensorAsset
    {
        #region Properties -----------------------------------------------------------

        public Metric ChosenMetric => _chosenMetric;
        
        #endregion

        #region Members ---------------------------------------------------------------

        
#pragma warning disable 0649
        [SerializeField] private Metric _chosenMetric;
#pragma warning restore 0649

        /// <summary>
        /// Unity stores this enum as an integer, so add new metrics at the end to keep saved assets
        /// valid.
        /// </summary>
        public enum Metric
        {
            AngularVelocityRpm,
            RedLineRpm,
            MaxAngularVelocityRpm,
            AngularVelocityFilteredRpm
        }

        #endregion Members:
    }
}
