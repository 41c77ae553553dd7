using UnityEngine;

namespace Drasario.Racing.Quality
{
	/// <summary>
	/// Is responsible for displaying the settings relative to the Haptics : 
	/// - DS4
	/// - DualSense
	/// </summary>
	public class VehicleHapticsQuality : Drasario.Common.Quality.Quality
	{
		/// <summary>
		/// Rolling ground Haptics ?
		/// </summary>
		[SerializeField, Tooltip("Rolling ground Haptics ?")]
		private bool _enableWheelGroundHaptics = true;

		/// <summary>
		/// Shown for DS4 and DualSense controllers; turning it off stops rolling ground haptics
		/// whatever the period below says.
		/// </summary>
		public bool EnableWheelGroundHaptics => _enableWheelGroundHaptics;

		/// <summary>
		/// Period under which another rolling ground haptics cannot be played
		/// </summary>
		[SerializeField, Tooltip("Period under which another rolling ground haptics cannot be played")]
		private float _minimumWheelGroundHapticsPeriod = 0.01f;

		/// <summary>
		/// Value in seconds; the default 0.01 lets at most about a hundred rolling pulses play each
		/// second.
		/// </summary>
		public float MinimumWheelGroundHapticsPeriod => _minimumWheelGroundHapticsPeriod;

		/// <summary>
		/// Collision Haptics ?
		/// </summary>
		[SerializeField, Tooltip("Collision Haptics ?")]
		private bool _enableCollisionHaptics = true;

		/// <summary>
		/// Independent of the rolling ground switch, so collisions can still vibrate when rolling
		/// is off.
		/// </summary>
		public bool EnableCollisionHaptics => _enableCollisionHaptics;
	}
}
