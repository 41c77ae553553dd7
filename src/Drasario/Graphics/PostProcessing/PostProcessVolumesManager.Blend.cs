using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    public static partial class PostProcessVolumesManager
    {
        /// <summary>
        /// Weights of every registered volume at position, recomputed only when position, masks or
        /// the volume count change. Returns the volume count.
        /// </summary>
        private static int RefreshWeights(Vector3 position, int cullingMask, int renderingLayerMask)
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

            return volumeCount;
        }

        /// <summary>
        /// Lists the settings of this type from the volumes weighing on the camera, heaviest first,
        /// with their weights (at most as many as the arrays hold). False when post-processing is
        /// off for the camera or no volume has the type.
        /// </summary>
        public static bool TryGetSettings<T>(in PostProcessSettings.PostProcessSettingsType type, DrasarioSRPCamera camera, ref T[] settings, ref float[] weights, out int count) where T : PostProcessSettings
        {
            count = 0;
            if (!camera.IsPostProcessingAllowed())
                return false;

            int volumeCount = RefreshWeights(camera.transform.position, camera.Camera.cullingMask, camera.RenderingLayerMask);
            int capacity = System.Math.Min(settings.Length, weights.Length);

            for (int i = 0; i < volumeCount; i++)
            {
                float weight = _currentPositionVolumesWeights[i];
                if (weight <= 0.0f || !_volumes[i].TryGetPostProcessingSettings(type, out T volumeSettings) || volumeSettings == null)
                    continue;

                // Insertion into the list kept in decreasing weight; the lightest falls off when full.
                int slot = count;
                while (slot > 0 && weights[slot - 1] < weight)
                    slot--;
                if (slot >= capacity)
                    continue;
                for (int k = System.Math.Min(count, capacity - 1); k > slot; k--)
                {
                    settings[k] = settings[k - 1];
                    weights[k] = weights[k - 1];
                }
                settings[slot] = volumeSettings;
                weights[slot] = weight;
                count = System.Math.Min(count + 1, capacity);
            }

            return count > 0;
        }

        /// <summary>
        /// Blends the settings of this type from every registered volume that weighs on position
        /// (weights are recomputed only when position or masks change), as a weighted average
        /// through BlendSettings. settings is the heaviest volume's asset. With no volume it falls
        /// back to defaultSettings (false when there are none).
        /// </summary>
        public static unsafe bool TryGetSettings<T, S>(in PostProcessSettings.PostProcessSettingsType type, Vector3 position, int cullingMask, int renderingLayerMask, T defaultSettings, out T settings, out S blendData, out float weightsSum) where T : PostProcessSettings where S : unmanaged
        {
            int volumeCount = RefreshWeights(position, cullingMask, renderingLayerMask);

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
