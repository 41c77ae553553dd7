using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    public static partial class PostProcessVolumesManager
    {
        /// <summary>
        /// Blends the settings of this type from every registered volume that weighs on position
        /// (weights are recomputed only when position or masks change), as a weighted average
        /// through BlendSettings. settings is the heaviest volume's asset. With no volume it falls
        /// back to defaultSettings (false when there are none).
        /// </summary>
        public static unsafe bool TryGetSettings<T, S>(in PostProcessSettings.PostProcessSettingsType type, Vector3 position, int cullingMask, int renderingLayerMask, T defaultSettings, out T settings, out S blendData, out float weightsSum) where T : PostProcessSettings where S : unmanaged
        {
            int volumeCount = _volumes.Count;
            if (_currentPositionVolumesWeights == null || _currentPositionVolumesWeights.Length != volumeCount
                || position != _lastPosition || cullingMask != _lastCullingMask || renderingLayerMask != _lastRenderingLayerMask)
            {
                if (_currentPositionVolumesWeights == null || _currentPositionVolumesWeights.Length != volumeCount)
                {
                    _currentPositionVolumesWeights = new float[volumeCount];
                    _currentPositionVolumesIsGlobal = new bool[volumeCount];
                }

                for (int i = 0; i < volumeCount; i++)
                    _volumes[i].ComputeWeight(position, cullingMask, renderingLayerMask, out _currentPositionVolumesWeights[i], out _currentPositionVolumesIsGlobal[i]);

                _lastPosition = position;
                _lastCullingMask = cullingMask;
                _lastRenderingLayerMask = renderingLayerMask;
            }

            if (_weightCache == null || _weightCache.Length < volumeCount)
                _weightCache = new float[Mathf.Max(volumeCount, 1)];

            int stride = sizeof(S);
            int inputCount = 0;
            float heaviest = 0.0f;
            settings = null;
            weightsSum = 0.0f;

            for (int i = 0; i < volumeCount && (inputCount + 1) * stride <= BlendDataBufferSize; i++)
            {
                float weight = _currentPositionVolumesWeights[i];
                if (weight <= 0.0f || !_volumes[i].TryGetPostProcessingSettings(type, out T volumeSettings) || volumeSettings == null)
                    continue;

                volumeSettings.CopyData(_blendDataBuffer + inputCount * stride, out int _);
                _weightCache[inputCount++] = weight;
                weightsSum += weight;

                if (weight > heaviest)
                {
                    heaviest = weight;
                    settings = volumeSettings;
                }
            }

            if (inputCount == 0)
            {
                settings = defaultSettings;
                return TryApplyDefaultSettings(defaultSettings, out blendData, out weightsSum);
            }

            blendData = default;
            fixed (S* output = &blendData)
            {
                settings.BlendSettings(weightsSum, _weightCache, _blendDataBuffer, inputCount, (byte*)output);
            }
            return true;
        }
    }
}
