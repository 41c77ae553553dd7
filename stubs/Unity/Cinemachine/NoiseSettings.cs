// Stand-in for Unity's Cinemachine package (Cinemachine.NoiseSettings, SignalSourceAsset): not the package; noise
// profiles hold their channels, and the combined filter is computed as a sum of cosine (constant) or Perlin
// (varying) waves per axis.
using System;
using UnityEngine;

namespace Cinemachine
{
    public abstract class SignalSourceAsset : ScriptableObject
    {
        public abstract float SignalDuration { get; }
        public abstract void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot);
    }

    public sealed class NoiseSettings : SignalSourceAsset
    {
        [Serializable]
        public struct NoiseParams
        {
            public float Frequency;
            public float Amplitude;
            public bool Constant;

            public float GetValueAt(float time, float timeOffset)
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

            public Vector3 GetValueAt(float time, Vector3 timeOffsets) =>
                new Vector3(X.GetValueAt(time, timeOffsets.x), Y.GetValueAt(time, timeOffsets.y), Z.GetValueAt(time, timeOffsets.z));
        }

        public TransformNoiseParams[] PositionNoise = new TransformNoiseParams[0];
        public TransformNoiseParams[] OrientationNoise = new TransformNoiseParams[0];

        public static Vector3 GetCombinedFilterResults(TransformNoiseParams[] noiseParams, float time, Vector3 timeOffsets)
        {
            Vector3 pos = Vector3.zero;
            if (noiseParams != null)
                foreach (var p in noiseParams) pos += p.GetValueAt(time, timeOffsets);
            return pos;
        }

        public override float SignalDuration => 0f;

        public override void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot)
        {
            pos = GetCombinedFilterResults(PositionNoise, timeSinceSignalStart, Vector3.zero);
            rot = Quaternion.Euler(GetCombinedFilterResults(OrientationNoise, timeSinceSignalStart, Vector3.zero));
        }
    }
}
