/*
 * Configures a velocity sensor: whether it returns an absolute value and which speed unit it uses.
 * New assets start with the absolute value enabled.
 */
using UnityEngine;
using Drasario.Core;

namespace Drasario.GCU3.Sensors
{
    public sealed class VelocitySensorAsset : ScriptableSensorAsset
    {
        #region Properties -----------------------------------------------------------

        public bool AbsoluteValue => _absoluteValue;
        public SpeedUnit SpeedUnit => _speedUnit;
        
        #endregion

        #region Members ---------------------------------------------------------------

        [SerializeField, Tooltip("Should the sensor take the absolute (always positive) value.")]
		private bool _absoluteValue = true;
		/// <summary>
		/// Starts at the enum's default member unless it is set in the Inspector.
		/// </summary>
		[SerializeField]
		private SpeedUnit _speedUnit = default;

        #endregion Members:
    }
}
