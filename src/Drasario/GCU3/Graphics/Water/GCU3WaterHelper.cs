/*
 * Evaluates a sum of Gerstner waves at a horizontal world position and returns the displaced
 * surface point along with an unnormalized surface normal. GetWaveDisplacement walks the
 * material's wave array four entries at a time. It packs each group into Vector4 lanes plus two
 * direction vectors and passes them to GerstnerOffset4 and GerstnerNormal4, which share the same
 * phase formula. Both read Time.time, so the same position gives a new result each frame unless
 * every speed is zero.
 */
using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    public static class GCU3WaterHelper
    {
        /// <summary>
        /// The wave array length must be a multiple of four, because each pass reads entries j
        /// through j+3. The result starts at (x, zoneHeight, y), with the 2D y mapped to world z,
        /// and the summed offsets of all groups are then added to it.
        /// </summary>
        public static Vector3 GetWaveDisplacement(Vector2 wsPosition, GCU3WaterMaterial material, float zoneHeight, out Vector3 normalDirection)
        {
            var result = new Vector3(wsPosition.x, zoneHeight, wsPosition.y);
            var wavesDisplacement = Vector3.zero;
            normalDirection = Vector3.zero;

            for (var j = 0; j < material.Waves.Length; j += 4)
            {
                var p0 = material.Waves[j];
                var p1 = material.Waves[j + 1];
                var p2 = material.Waves[j + 2];
                var p3 = material.Waves[j + 3];

                var amplitude = new Vector4(p0.Amplitude, p1.Amplitude, p2.Amplitude, p3.Amplitude);
                var frequency = new Vector4(p0.Frequency, p1.Frequency, p2.Frequency, p3.Frequency);
                var steepness = new Vector4(p0.Steepness, p1.Steepness, p2.Steepness, p3.Steepness);
                // StopWaves zeroes only the speed lanes, so the phase depends on position alone
                // and the surface stops moving while keeping its shape.
                var speed = material.StopWaves ? Vector4.zero : new Vector4(p0.Speed, p1.Speed, p2.Speed, p3.Speed);

                var dirAB = new Vector4(p0.Direction.x, p0.Direction.y, p1.Direction.x, p1.Direction.y);
                var dirCD = new Vector4(p2.Direction.x, p2.Direction.y, p3.Direction.x, p3.Direction.y);

                wavesDisplacement += GerstnerOffset4(wsPosition, steepness, amplitude, frequency, speed, dirAB, dirCD);
                normalDirection += GerstnerNormal4(wsPosition, steepness, amplitude, frequency, speed, dirAB, dirCD);
            }

            result += wavesDisplacement;
            // The normal passes return only slope sums, and subtracting the accumulated y sum from
            // 1 completes the Gerstner normal (-x, 1 - y, -z). This has to happen once after the
            // loop rather than per group. The vector is not normalized.
            normalDirection.y = 1f - normalDirection.y;
            return result;
		}

		/// <summary>
		/// For lane i the phase is frequency_i * dot(direction_i, position) + speed_i * Time.time.
		/// The horizontal offset is steepness*amplitude*direction*cos(phase) and the vertical
		/// offset is amplitude*sin(phase), each summed over the four lanes. Example: a single lane
		/// with amplitude 1, frequency 1, steepness 0.5, direction (1,0) and speed 0 at the origin
		/// has phase 0 and yields offset (0.5, 0, 0).
		/// </summary>
		public static Vector3 GerstnerOffset4(Vector2 wsPosition, Vector4 steepness, Vector4 amp, Vector4 freq, Vector4 speed, Vector4 dirAB, Vector4 dirCD)
		{
			Vector3 fluctuation = Vector3.zero;

            var dirAB_steepness_amp = new Vector4(
                steepness.x * amp.x * dirAB.x, steepness.x * amp.x * dirAB.y,
                steepness.y * amp.y * dirAB.z, steepness.y * amp.y * dirAB.w);

            var dirCD_steepness_amp = new Vector4(
            steepness.z * amp.z * dirCD.x, steepness.z * amp.z * dirCD.y,
            steepness.w * amp.w * dirCD.z, steepness.w * amp.w * dirCD.w);

            var dirAB_freq = new Vector4(
                Vector4.Dot(new Vector2(dirAB.x, dirAB.y), wsPosition) * freq.x,
                Vector4.Dot(new Vector2(dirAB.z, dirAB.w), wsPosition) * freq.y,
                0f, 0f);

            var dirCD_freq = new Vector4(
                0f,0f,
                Vector4.Dot(new Vector2(dirCD.x, dirCD.y), wsPosition) * freq.z,
                Vector4.Dot(new Vector2(dirCD.z, dirCD.w), wsPosition) * freq.w);

            var iterationTime = Time.time * speed;
            Vector4 cosDirNPosTime = new Vector4(
              Mathf.Cos(dirAB_freq.x + iterationTime.x),
              Mathf.Cos(dirAB_freq.y + iterationTime.y),
              Mathf.Cos(dirCD_freq.z + iterationTime.z),
              Mathf.Cos(dirCD_freq.w + iterationTime.w));

            Vector4 sinDirNPosTime = new Vector4(
              Mathf.Sin(dirAB_freq.x + iterationTime.x),
              Mathf.Sin(dirAB_freq.y + iterationTime.y),
              Mathf.Sin(dirCD_freq.z + iterationTime.z),
              Mathf.Sin(dirCD_freq.w + iterationTime.w));

            fluctuation.x = Vector4.Dot(cosDirNPosTime, new Vector4(dirAB_steepness_amp.x, dirAB_steepness_amp.z, dirCD_steepness_amp.x, dirCD_steepness_amp.z));
            fluctuation.z = Vector4.Dot(cosDirNPosTime, new Vector4(dirAB_steepness_amp.y, dirAB_steepness_amp.w, dirCD_steepness_amp.y, dirCD_steepness_amp.w));
            fluctuation.y = Vector4.Dot(sinDirNPosTime, amp);
			return fluctuation;
		}

        /// <summary>
        /// Uses the same phase as GerstnerOffset4. The x and z components are minus the sum of
        /// direction*frequency*amplitude*cos(phase), and y is the sum of
        /// steepness*frequency*amplitude*sin(phase), which the caller subtracts from 1. For the
        /// single-lane example above this returns (-1, 0, 0), which becomes (-1, 1, 0) after the
        /// caller's step.
        /// </summary>
        public static Vector3 GerstnerNormal4(Vector2 xzVtx, Vector4 steepness, Vector4 amp, Vector4 freq, Vector4 speed, Vector4 dirAB, Vector4 dirCD)
        {
            var dirFreq = new Vector4(freq.x * amp.x, freq.y * amp.y, freq.z * amp.z, freq.w * amp.w);
            var dirFreqDot = new Vector4(freq.x * Vector2.Dot(new Vector2(dirAB.x, dirAB.y), xzVtx), freq.y * Vector2.Dot(new Vector2(dirAB.z, dirAB.w), xzVtx), freq.z * Vector2.Dot(new Vector2(dirCD.x, dirCD.y), xzVtx), freq.w * Vector2.Dot(new Vector2(dirCD.z, dirCD.w), xzVtx));
            var cosWaveTimeSpeed = new Vector4(Mathf.Cos(dirFreqDot.x + speed.x * Time.time), Mathf.Cos(dirFreqDot.y + speed.y * Time.time), Mathf.Cos(dirFreqDot.z + speed.z * Time.time), Mathf.Cos(dirFreqDot.w + speed.w * Time.time));
            var sinWaveTimeSpeed = new Vector4(Mathf.Sin(dirFreqDot.x + speed.x * Time.time), Mathf.Sin(dirFreqDot.y + speed.y * Time.time), Mathf.Sin(dirFreqDot.z + speed.z * Time.time), Mathf.Sin(dirFreqDot.w + speed.w * Time.time));

            var normal = Vector3.zero;
            normal.x -= (dirAB.x) * dirFreq.x * cosWaveTimeSpeed.x + (dirAB.z) * dirFreq.y * cosWaveTimeSpeed.y + (dirCD.x) * dirFreq.z * cosWaveTimeSpeed.z + (dirCD.z) * dirFreq.w * cosWaveTimeSpeed.w;
            normal.z -= (dirAB.y) * dirFreq.x * cosWaveTimeSpeed.x + (dirAB.w) * dirFreq.y * cosWaveTimeSpeed.y + (dirCD.y) * dirFreq.z * cosWaveTimeSpeed.z + (dirCD.w) * dirFreq.w * cosWaveTimeSpeed.w;
            normal.y = steepness.x * dirFreq.x * sinWaveTimeSpeed.x + steepness.y * dirFreq.y * sinWaveTimeSpeed.y + steepness.z * dirFreq.z * sinWaveTimeSpeed.z + steepness.w * dirFreq.w * sinWaveTimeSpeed.w;

            return normal;
        }
	}
}
