/*
 * Sends per-LOD-group data to every shader. It publishes a buffer with one uint per LOD group, set
 * to 1 when that group's GUID is in the current GCU3PrefabLodBiasQuality list, along with that
 * quality's LOD bias multiplier and shadow small-object cull ratio. Start subscribes to the
 * quality initialised and changed events, and each event fetches the quality and calls Refresh.
 * Update also calls Refresh every frame once a quality exists, so the globals stay bound and the
 * buffer follows changes in the LOD group count. The flags are rebuilt only when the buffer was
 * reallocated or the quality changed. OnDestroy unsubscribes and releases the buffer.
 */
using System.Collections.Generic;

using Unity.Collections.LowLevel.Unsafe;
using Unity.Collections;

using UnityEngine;
using UnityEngine.Rendering;

using Drasario.Graphics;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Graphics.Quality;

namespace Drasario.GCU3.Graphics
{
    using Quality;

    [ExecuteInEditMode]
    [RequireComponent(typeof(ClusterInstancingLoader))]
    public class GCU3PrefabLodBias : MonoBehaviour
    {
        private static class Uniforms
        {
            public static readonly int drasarioGCU3_LodGroupWithCustomLodBiasProperty = Shader.PropertyToID("drasarioGCU3_LodGroupWithCustomLodBias");
            public static readonly int drasarioGCU3_CustomLodBiasMultiplierProperty = Shader.PropertyToID("drasarioGCU3_CustomLodBiasMultiplier");
            public static readonly int drasarioGCU3_ShadowSmallObjectCullRatioProperty = Shader.PropertyToID("drasarioGCU3_ShadowSmallObjectCullRatio");
        }

        /// <summary>
        /// Holds the quality's prefab GUIDs so that each LOD group needs only one set lookup during
        /// the rebuild.
        /// </summary>
        private HashSet<string> _prefabGuidsHash = new HashSet<string>();

        private GCU3PrefabLodBiasQuality _quality = null;

        private GraphicsBuffer _buffer = null;

        private ClusterInstancingLoader _loader = null;

        /// <summary>
        /// Set on every quality event and cleared only after the flags are uploaded. If the cluster
        /// data is not loaded yet, later Refresh calls keep retrying.
        /// </summary>
        private bool _qualityChanged = false;

        private void Start()
        {
            // If quality is already initialised, apply it now instead of waiting for the next
            // event.
            if(GraphicsQuality.IsInitialized)
            {
                OnQualityChanged();
            }
            GraphicsQuality.qualityInitializedEventHandlers += OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
        }

        private void OnDestroy()
        {
            Dispose();
        }

        private void Dispose()
        {
            GraphicsQuality.qualityInitializedEventHandlers -= OnQualityChanged;
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

            if(_buffer != null)
            {
                _buffer.Dispose();
                _buffer = null;
            }
        }

        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<GCU3PrefabLodBiasQuality>();

            _qualityChanged = true;

            Refresh();
        }

        /// <summary>
        /// Returns early until a quality has arrived or while cluster instancing is invalid.
        /// Otherwise Refresh runs every frame.
        /// </summary>
        void Update()
        {
            if(_quality == null)
                return;

            if (!ClusterInstancing.IsValid())
                return;

            Refresh();
        }

        unsafe void Refresh()
        {
            if(_loader == null)
                _loader = GetComponent<ClusterInstancingLoader>();

            if (!ClusterInstancing.IsValid())
                return;

            bool bufferChanged = false;

            int count = ClusterInstancing.component.input.lodGroupDescriptions.count;
            // The size follows the cluster input's LOD group count. A change in that count
            // reallocates the buffer and forces a rebuild of the flags.
            if (_buffer == null || _buffer.count != count)
            {
                if (_buffer != null)
                    _buffer.Dispose();

                //Create a buffer for shader use, with a single entry per lod group.
                _buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, count, sizeof(uint));
                _buffer.name = "GCU3PrefabLodBias";

                bufferChanged = true;
            }

            if(bufferChanged || _qualityChanged)
            {
                //Cache the prefab guids once per quality change
                if(_prefabGuidsHash == null)
                    _prefabGuidsHash = new HashSet<string>();

                _prefabGuidsHash.Clear();

                if (_quality != null && _quality.prefabGuids != null)
                {
                    for (uint i = 0; i < _quality.prefabGuids.LongLength; i++)
                    {
                        _prefabGuidsHash.Add(_quality.prefabGuids[i]);
                    }
                }

                //Hacky way of getting valid guids
                ClusterInstancingStreamingConfiguration configuration;
                ClusterSerializedData data = default;
                ClusterSerializedDataDescription desc = default;
                ClusterInstancingInstanceData instanceData;
                ClusterInstancingPrefabConfiguration config;
                // The LOD group GUIDs come from the big file that this loader's configuration
                // names.
                _loader.GetConfiguration(out configuration, out instanceData, out config);

                // When the data is not loaded, nothing is uploaded and _qualityChanged stays set,
                // so the next Refresh tries again.
                if (ClusterInstancingBigFile.TryGetLoadedData(configuration.clusterBigFile, out data, out desc))
                {
                    var scratch = new NativeArray<uint>(desc.lodGroupCount, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
                    // The array is allocated uninitialized, so it is zeroed first. Groups that
                    // don't match must read 0.
                    UnsafeUtility.MemSet(scratch.GetUnsafePtr(), 0, scratch.Length * sizeof(uint));
                    for (int i = 0; i < desc.lodGroupCount; i++)
                    {
                        string lodName = Drasario.Graphics.AssetGUID.ToString(data.lodGroupGuids[i]);

                        // For example, with groups [A, B, C] and a quality listing only C, the
                        // uploaded flags are [0, 0, 1].
                        if(_prefabGuidsHash.Contains(lodName))
                            scratch[i] = 1;
                    }

                    _buffer.SetData(scratch);
                    scratch.Dispose();

                    _qualityChanged = false;
                }
            }

            // With no quality, the neutral values apply: a multiplier of 1 and a cull ratio of 0.
            float lodMult = 1.0f;
            float shadowCullRatio = 0.0f;
            if (_quality != null)
            {
                lodMult = _quality.lodBiasMultiplier;
                shadowCullRatio = _quality.shadowSmallObjectCullRatio;
            }

            // These globals are set on every Refresh, not only after a rebuild.
            Shader.SetGlobalBuffer(Uniforms.drasarioGCU3_LodGroupWithCustomLodBiasProperty, _buffer);
            Shader.SetGlobalFloat(Uniforms.drasarioGCU3_CustomLodBiasMultiplierProperty, lodMult);
            Shader.SetGlobalFloat(Uniforms.drasarioGCU3_ShadowSmallObjectCullRatioProperty, shadowCullRatio);
        }
    }
}
