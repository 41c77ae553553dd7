// Stand-in for Unity's Cinemachine package (Cinemachine.NoiseSettings): not the package; a noise profile holds its
// channels, and the combined filter is a sum per axis of cosine waves (constant channels) or Perlin noise.
using System;
using UnityEngine;

namespace Cinemachine
{
    public sealed class NoiseSettings : ScriptableObject
    {
        [Serializable]
        public struct NoiseParams
        {
            public float Frequency;
            public float Amplitude;
            public bool Constant;

            internal float GetValueAt(float time, float timeOffset)
            {
                float t = Frequency * time + timeOffset;
                if (Constant) return Mathf.Cos(t * 2f * Mathf.PI) * Amplitude * 0.5f;
                return (Mathf.PerlinNoise(t, 0f) - 0.5f) * Amplitude;
            }
        }

        [Serializable]
        public struct TransformNoiseParams
        {
            public NoiseParams X;
            public NoiseParams Y;
            public NoiseParams Z;
        }

        public TransformNoiseParams[] PositionNoise = new TransformNoiseParams[0];
        public TransformNoiseParams[] OrientationNoise = new TransformNoiseParams[0];

        public static Vector3 GetCombinedFilterResults(TransformNoiseParams[] noiseParams, float time, Vector3 timeOffsets)
        {
            Vector3 sum = Vector3.zero;
            if (noiseParams != null)
                foreach (var p in noiseParams)
                    sum += new Vector3(p.X.GetValueAt(time, timeOffsets.x), p.Y.GetValueAt(time, timeOffsets.y), p.Z.GetValueAt(time, timeOffsets.z));
            return sum;
        }
    }
}
