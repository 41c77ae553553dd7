/*
 * Stores which pedal a PedalSensor reads.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
    public sealed class PedalSensorAsset : ScriptableSensorAsset
    {
        #region Properties ---------------------------------------------------------------------------

        public Pedal ChosenPedal => _chosenPedal;
        
        #endregion
        
        #region Members ---------------------------------------------------------------
       
#pragma warning disable 0649
        [SerializeField] private Pedal _chosenPedal;
#pragma warning restore 0649

        /// <summary>
        /// Unity serializes this enum as an integer, so keep existing members in their current
        /// order and add new ones at the end.
        /// </summary>
        public enum Pedal
        {
            Throttle,
            Brakes,
            HandBrake
        }

        #endregion Members:
    }
}
