/*
 * Configures a peak sensor: which sensor feeds it, and whether it tracks the lowest or the highest
 * value.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
	public sealed class PeakSensorAsset : ScriptableSensorAsset
	{
		#region Properties
		/// <summary>
		/// Resolved through the actor's sensor cache, so the input sensor is shared with its other
		/// users.
		/// </summary>
		public ScriptableSensorAsset InputSensorAsset => _inputSensorAsset;
		public bool IsMinimum => _isMinimum;
		#endregion
		#region Members
		[SerializeField]
		private ScriptableSensorAsset _inputSensorAsset = default;
		[SerializeField]
		[Tooltip("True to hold the lowest value (returned negated, so braking peaks read positive), false to hold the highest.")]
		private bool _isMinimum = default;
		#endregion
	}
}
