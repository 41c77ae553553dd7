/*
 * Keeps the list of enabled PostProcessVolume instances, which the volumes add and remove
 * themselves in OnEnable and OnDisable. It also holds static buffers for per-volume weights, sort
 * entries and a 4096-byte blend buffer allocated when the type initializes. The camera overload of
 * TryGetSettings checks whether the camera allows post-processing, then forwards the camera's
 * position, culling mask and rendering layer mask. TryApplyDefaultSettings copies default settings
 * straight into the blend data.
 */
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics.PostProcessing
{
    public static partial class PostProcessVolumesManager
    {
        /// <summary>
        /// Weight stored as a uint so entries can be ordered by CPURadixSort, whose key
        /// GetSortedWeight reads.
        /// </summary>
        public struct PostProcessVolumeSortEntry
        {
            public uint weight;
            public uint index;
        }

        private const int BlendDataBufferSize = 4096;
        
        private static List<PostProcessVolume> _volumes = new List<PostProcessVolume>();

        private static float[] _currentPositionVolumesWeights = null;
        private static bool[] _currentPositionVolumesIsGlobal = null;
        
        private static int _sortedVolumeCount = 0;
        private static unsafe PostProcessVolumeSortEntry* _sortedVolumeEntries = null;
        private static unsafe PostProcessVolumeSortEntry* _tmpSortedVolumeEntries = null;
        private static float[] _weightCache;
        
        private static unsafe byte* _blendDataBuffer = (byte*)UnsafeUtility.Malloc(BlendDataBufferSize, sizeof(byte), Unity.Collections.Allocator.Persistent);

        private static Vector3 _lastPosition = Vector3.negativeInfinity;
        private static int _lastCullingMask = 0;
        private static int _lastRenderingLayerMask = 0;

        public static void Register(PostProcessVolume volume)
        {
            // No duplicate check, so a volume registered twice appears twice; List.Remove drops
            // only the first occurrence.
            _volumes.Add(volume);
        }
        
        public static void Unregister(PostProcessVolume volume)
        {
            _volumes.Remove(volume);
        }

        /// <summary>
        /// On failure the settings are null and blendData is default. The weight sum from the inner
        /// call is discarded.
        /// </summary>
        public static bool TryGetSettings<T, S>(in PostProcessSettings.PostProcessSettingsType type, DrasarioSRPCamera camera, T defaultSettings, out T settings, out S blendData) where T : PostProcessSettings where S : unmanaged
        {
            if (camera.IsPostProcessingAllowed() &&
                TryGetSettings<T, S>(type, camera.transform.position, camera.Camera.cullingMask, camera.RenderingLayerMask, defaultSettings, out settings, out blendData, out var weightSum))
            {
                return true;
            }
            
            settings = null;
            blendData = default;
            return false;
        }

        /// <summary>
        /// CopyData writes raw bytes into blendData through its address, so S must be at least as
        /// large as what CopyData writes. The returned size is not used, and success reports a
        /// weight sum of 1.
        /// </summary>
        public static unsafe bool TryApplyDefaultSettings<T, S>(T defaultSettings, out S blendData, out float weightsSum) where T : PostProcessSettings where S : unmanaged
        {
            if (defaultSettings != null)
            {
                fixed(S* dataPtr = &blendData)
                {
                    defaultSettings.CopyData((byte*) dataPtr, out int size);
                    weightsSum = 1.0f;
                    return true;
                }
            }
            else
            {
                blendData = default;
                weightsSum = 0.0f;
                return false;
            }
        }

        /// <summary>
        /// Radix sort key callback; the sort argument is not used.
        /// </summary>
        private static unsafe uint GetSortedWeight(PostProcessVolumeSortEntry* entry, ref CPURadixSort sort)
        {
            return entry->weight;
        }
    }
}
