/*
 * Inspector-editable quality asset that holds read-only settings for dynamic resolution scaling:
 * an on/off switch, a lower bound on the resolution percentage, three GPU frame-time values (a
 * minimum, a target and a maximum) and two ring buffer sizes, one for each direction of change.
 * The values are only exposed through getters, so code cannot change an asset at runtime through
 * this class.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Graphics
{
	[CreateAssetMenu(fileName = "DynamicResolutionScalerQuality", menuName = "Drasario/Graphics/SRP/Quality/DynamicResolutionScalerQuality", order = 0)]
	public class DynamicResolutionScalerQuality : Common.Quality.Quality
	{
		[SerializeField]
		private bool _enabled;

		/// <summary>
		/// Range only limits values entered in the inspector, so 0.01 to 1 means 1% to 100%.
		/// </summary>
		[SerializeField, Range(0.01f, 1f)]
		private float _minimumResolutionPercentage = 0.5f;

		[SerializeField]
		private float _maxGPUFrametime = 0.031f;

		[SerializeField]
		private float _minGPUFrametime = 0.027f;

		/// <summary>
		/// The defaults keep the minimum below the target and the target below the maximum.
		/// </summary>
		[SerializeField]
		private float _targetGPUFrametime = 0.03f;

		/// <summary>
		/// FormerlySerializedAs lets assets saved under the old field name keep their value.
		/// </summary>
		[SerializeField, FormerlySerializedAs("_ringBufferSize")]
		private int _ringBufferSizeDescending = 10;

		[SerializeField]
		private int _ringBufferSizeAscending = 20;

		public bool Enabled
		{
			get { return _enabled; }
		}

		public float MaxGPUFrametime
		{
			get { return _maxGPUFrametime; }
		}

		public float MinimumResolutionPercentage
		{
			get { return _minimumResolutionPercentage; }
		}

		public float MinGPUFrametime
		{
			get { return _minGPUFrametime; }
		}

		public float TargetGPUFrametime
		{
			get { return _targetGPUFrametime; }
		}

		public int RingBufferSizeDescending
		{
			get { return _ringBufferSizeDescending; }
		}

		public int RingBufferSizeAscending
		{
			get { return _ringBufferSizeAscending; }
		}
	}
}
