/*
 * Describes a wind-driven family of Gerstner waves and derives each wave's parameters from its
 * index. Low indices lean toward MaxFrequency, MinAmplitude and MaxSpeed, and high indices toward
 * the opposite ends. Random jitter can be added, and the direction spread widens as the index
 * grows. Flat is a preset whose generated waves have all-zero parameters.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    [Serializable]
    public class WaveGeneratorParams
    {
        [SerializeField]
        public string Name;

        [SerializeField]
        [Range(-180f, 180f)]
        public float WindAngleDeg;

        [SerializeField]
        [Range(0f, 360f)]
        public float DirectionAngularSpreadDeg;

        [SerializeField]
        [Range(4, 128)]
        public int WaveCount = 4;

        [SerializeField]
        [Range(0f, 1f)]
        public float Randomness = 0.5f;

        [SerializeField]
        [Min(0f)]
        public float MinSpeed = 0.1f;

        [SerializeField]
        [Min(0f)]
        public float MaxSpeed = 0.5f;

        [SerializeField]
        [Min(0f)]
        public float SpeedFalloff = 4f;

        [SerializeField]
        [Min(0f)]
        public float MinAmplitude = 1f;

        [SerializeField]
        [Min(0f)]
        public float MaxAmplitude = 0.2f;

        [SerializeField]
        [Min(0f)]
        public float AmplitudeFalloff = 4f;

        [SerializeField]
        [Min(0f)]
        public float MinFrequency = 0.2f;

        [SerializeField]
        [Min(0f)]
        public float MaxFrequency = 0.75f;

        [SerializeField]
        [Min(0f)]
        public float FrequencyFalloff = 4f;

        [SerializeField]
        [Min(0f)]
        public float LargeWaveSteepness = 1.38f;

        [SerializeField]
        [Min(0f)]
        public float SmallWaveSteepness = 0.21f;

        [SerializeField]
        [Min(0f)]
        public float SteepnessFalloff = 1f;

        [SerializeField]
        public bool IsActivated = true;

        public GertsnerWaveParams GetWaveAtIndex(int waveIndex)
        {
            // The inspector range keeps WaveCount at 4 or more, so lastIndex is at least 3 and the
            // divisions below stay defined.
            int lastIndex = WaveCount - 1;
            // The jitter shrinks as the wave count grows: Randomness 0.5 with WaveCount 4 gives
            // offsets in [-1/6, 1/6]. The values come from UnityEngine.Random, so the results
            // depend on its state and differ between calls.
            float randomOffsetMin = Randomness * (-1f / lastIndex);
            float randomOffsetMax = Randomness * (1f / lastIndex);
            float frequencyRatio = Mathf.Clamp01(1f - (float)waveIndex / lastIndex + UnityEngine.Random.Range(randomOffsetMin, randomOffsetMax));
            float amplitudeRatio = Mathf.Clamp01((float)waveIndex / lastIndex + UnityEngine.Random.Range(randomOffsetMin, randomOffsetMax));

            var wave = default(GertsnerWaveParams);
            wave.Direction = new Vector2(Mathf.Cos(WindAngleDeg * Mathf.Deg2Rad), Mathf.Sin(WindAngleDeg * Mathf.Deg2Rad));

            // Wave 0 keeps the exact wind direction. Wave i is turned by a random angle within the
            // spread, scaled by 1 - 1/(i+1), which is 0.5 for i=1 and 0.75 for i=3.
            if (waveIndex > 0)
            {
                var direction = new Vector3(wave.Direction.x, 0f, wave.Direction.y);
                float spreadFactor = 1f - 1f / (waveIndex + 1f);
                direction = direction.Rotate(Vector3.up, UnityEngine.Random.Range(-DirectionAngularSpreadDeg, DirectionAngularSpreadDeg) * spreadFactor);
                wave.Direction = new Vector2(direction.x, direction.z);
            }

            // With the default fields, WaveCount 4 and Randomness 0, wave 0 gets frequency 0.75,
            // amplitude 1, steepness 0.21 and speed 0.5. Wave 3 gets 0.2, 0.2, 1.38 and 0.1.
            wave.Frequency = Mathf.Lerp(MinFrequency, MaxFrequency, Mathf.Pow(frequencyRatio, FrequencyFalloff));
            wave.Amplitude = Mathf.Max(Mathf.Lerp(MinAmplitude, MaxAmplitude, Mathf.Pow(amplitudeRatio, AmplitudeFalloff)), 0f);
            // Steepness ignores the jitter and follows the plain index ratio.
            wave.Steepness = Mathf.Lerp(SmallWaveSteepness, LargeWaveSteepness, Mathf.Pow((float)waveIndex / lastIndex, SteepnessFalloff));
            wave.Speed = Mathf.Lerp(MaxSpeed, MinSpeed, Mathf.Pow(amplitudeRatio, SpeedFalloff));
            return wave;
        }

        /// <summary>
        /// Every min, max and falloff is zero, so each wave it generates has zero frequency,
        /// amplitude, steepness and speed; only its direction follows the zero wind angle.
        /// </summary>
        public static WaveGeneratorParams Flat
        {
            get
            {
                return new WaveGeneratorParams
                {
                    Name = "Default",
                    WaveCount = 4,
                    Randomness = 0f,
                    WindAngleDeg = 0f,
                    DirectionAngularSpreadDeg = 0f,
                    MinSpeed = 0f,
                    MaxSpeed = 0f,
                    SpeedFalloff = 0f,
                    MinAmplitude = 0f,
                    MaxAmplitude = 0f,
                    AmplitudeFalloff = 0f,
                    MinFrequency = 0f,
                    MaxFrequency = 0f,
                    FrequencyFalloff = 0f,
                    LargeWaveSteepness = 0f,
                    SmallWaveSteepness = 0f,
                    SteepnessFalloff = 0f,
                    IsActivated = true
                };
            }
        }
    }
}
