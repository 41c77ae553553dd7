/*
 * Each Update call captures timings and copies the newest CPU and GPU frame times into static
 * fields. Every instance writes the same fields, so the static properties return the last sample
 * from whichever instance updated last.
 */
using UnityEngine;

namespace Drasario.Graphics
{
	public class FrameTiming
	{
		private UnityEngine.FrameTiming[] _frameTimings = new UnityEngine.FrameTiming[1];
		private static double _gpuFrameTime;
		private static double _cpuFrameTime;

		public static float CPUFrameTime
		{
			get
			{
				return (float) _cpuFrameTime;
			}
		}

		public static float GPUFrameTime
		{
			get
			{
				return (float) _gpuFrameTime;
			}
		}

		public void Update()
		{
			FrameTimingManager.CaptureFrameTimings();

			// When no timing is available, the previous values are kept.
			if (FrameTimingManager.GetLatestTimings(1, _frameTimings) > 0)
			{
				_gpuFrameTime = _frameTimings[0].gpuFrameTime;
				_cpuFrameTime = _frameTimings[0].cpuFrameTime;
			}
		}
	}
}
