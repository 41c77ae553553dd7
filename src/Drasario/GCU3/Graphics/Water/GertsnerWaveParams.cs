/*
 * Holds one Gerstner wave component, as the water helper reads it lane by lane. Every offset and
 * normal term in the helper is scaled by amplitude, so Default contributes nothing whatever its
 * direction.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.Graphics.Water
{
    [Serializable]
    public struct GertsnerWaveParams
    {
        public float Amplitude;
        public float Frequency;
        public float Steepness;
        public float Speed;
        public Vector2 Direction;

        public static GertsnerWaveParams Default
        {
            get
            {
                return new GertsnerWaveParams
                {
                    Amplitude = 0f,
                    Frequency = 0f,
                    Steepness = 0f,
                    Speed = 0f,
                    Direction = Vector2.one
                };
            }
        }

        /// <summary>
        /// Copies the arguments unchanged; the direction is not normalized here.
        /// </summary>
        public static GertsnerWaveParams BuildWave(float amplitude, float frequency, float steepness, float speed, Vector2 direction)
        {
            return new GertsnerWaveParams
            {
                Amplitude = amplitude,
                Frequency = frequency,
                Steepness = steepness,
                Speed = speed,
                Direction = direction
            };
        }
    }
}
