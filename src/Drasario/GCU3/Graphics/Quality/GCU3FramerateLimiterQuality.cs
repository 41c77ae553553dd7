/*
 * Quality asset for frame-rate limiting that exposes, read-only, an enable flag, a target frame
 * rate (default 60) and a VSync flag, all set in the inspector.
 */
using UnityEngine;
using Drasario.Common.Quality;

namespace Drasario.GCU3.Graphics.Quality
{
	[CreateAssetMenu(fileName = "GCU3FramerateLimiterQuality", menuName = "Drasario/GCU3/Graphics/Quality/GCU3FramerateLimiterQuality", order = 0)]
	public class GCU3FramerateLimiterQuality : global::Drasario.Common.Quality.Quality
	{
		public bool Enabled => _enabled;
		public int TargetFrameRate => _targetFrameRate;
		public bool UseVSync => _useVSync;

		[SerializeField]
		private bool _enabled = true;

		[SerializeField]
		private int _targetFrameRate = 60;

		[SerializeField]
		private bool _useVSync = true;
	}
}
