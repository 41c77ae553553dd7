/*
 * Builds a generated world when the component is enabled and tears it down when it is disabled, in
 * edit mode as well as play mode. OnEnable creates a
 * ClusterInstancingProceduralDensityMapStreamerSample with a height map made from Perlin noise on
 * the CPU and a normal map made by a compute shader. It then fills the tile index permutation with
 * every tile unloaded, initializes the global density map streamer and registers the sample
 * streamer under its graphics settings type. OnDisable reverses this: it unregisters, removes
 * loaded tiles and frees the textures, then resets the global streamer.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using Drasario.Common;
using Drasario.Graphics.ClusterInstancing;

namespace Drasario.Graphics.ProceduralPlacement
{
    /// <summary>
    /// Sample implementation showcasing use of Procedural Placement within ClusterInstancing
    /// </summary>
    [UseLegacyInspector]
    [ExecuteInEditMode]
    public class ClusterInstancingWorldProceduralSample : MonoBehaviour
    {
        /// <summary>
        /// Pairs prefabs with a placement layer description; OnEnable reads only the length of the
        /// layer array.
        /// </summary>
        [Serializable]
        public struct ProceduralLayer
        {
            public GameObject[]                        prefabs;
            public ProceduralPlacementLayerDescription desc;
        }
        // Data description
        [Header("Generation")]
        [SerializeField]
        private ProceduralLayer[]                                 _layers;
        [SerializeField]
        private ComputeShader                                     _computeNormalShader;
        /// <summary>
        /// Defaults: a 100 by 100 world, 30 high, centered on the origin, as a single tile with a
        /// 512 by 512 height map.
        /// </summary>
        [SerializeField]
        private ClusterInstancingProceduralDensityMapStreamerSample.World _world = new ClusterInstancingProceduralDensityMapStreamerSample.World()
        {
            textureResolution = 512,
            maxHeight         = 30.0f,
            extentsXZ         = 50.0f,
            centerXZ          = Vector2.zero,
            heightNoiseScale  = 1.0f,
            heightSeed        = 1234,
            tileCount         = new uint2(1, 1),
        };
        [SerializeField]
        private ProceduralPlacementConfiguration _proceduralConfiguration;
        [SerializeField]
        private ClusterInstancingConfiguration   _configuration;
        [SerializeField]
        private Drasario.Streaming.BigFile.BigFile.CookMode _cookMode;
        [SerializeField]
        private Texture2D[]                       _randomDensityMaps;

        [Header("Streaming")]
        [SerializeField]
        private uint _streamingTileCount = 1;

        /// <summary>
        /// Shows the generated height map in the inspector; OnEnable overwrites it.
        /// </summary>
        [Header("Debug")]
        [SerializeField]
        private Texture2D _heightMap;

        private ClusterInstancingProceduralDensityMapStreamerSample _sampleStreamer;

        #region MonoBehaviour implementation

        private void OnEnable()
        {
            // Tile coordinates reach the density streamer as short, so a grid with 32767 or more
            // tiles on either axis is rejected and nothing is created.
            var maxTileCountReached = (_world.tileCount.x >= short.MaxValue || _world.tileCount.y >= short.MaxValue);
            if (maxTileCountReached)
            {
                return;
            }

            var tileCount = _world.tileCount.x * _world.tileCount.y;
            _sampleStreamer = CreateWorldStreamer(in _world, _computeNormalShader);
            _sampleStreamer.randomDensityMaps = _randomDensityMaps;
            _sampleStreamer.layerCount = (uint)_layers.Length;
            // Starts as the identity permutation (index i at slot i) with count 0, so every tile
            // begins unloaded.
            _sampleStreamer.streamedTileIndices = new uint[tileCount];
            _sampleStreamer.streamedTileCount = 0;
            for (var i = 0U; i < tileCount; ++i)
            {
                _sampleStreamer.streamedTileIndices[i] = i;
            }
            // The global density streamer is initialized only after the sample streamer is fully
            // built, and before that streamer is registered.
            ClusterInstancingProceduralDensityMapStreamer.Initialize();
            GraphicsSettingsContainer.Register(ClusterInstancingProceduralDensityMapStreamerSample.Type, _sampleStreamer);
            _heightMap = _sampleStreamer.heightMap;
        }
        private void OnDisable()
        {  
            // Unregistering happens before the streamer's resources are released.
            GraphicsSettingsContainer.Unregister(ClusterInstancingProceduralDensityMapStreamerSample.Type, _sampleStreamer);
            if (_sampleStreamer != null)
            {
                // Removes loaded tiles from the global streamer and frees the textures before
                // ClusterInstancingProceduralDensityMapStreamer.Reset runs below.
                DisposeWorldStreamer(ref _sampleStreamer);
                _sampleStreamer = null;
            }
            ClusterInstancingProceduralDensityMapStreamer.Reset();
        }
        #endregion

        #region Static utilities
        // Creates the streamer with its generated height map and normal map.
        private static ClusterInstancingProceduralDensityMapStreamerSample CreateWorldStreamer(in ClusterInstancingProceduralDensityMapStreamerSample.World world, ComputeShader computeNormalShader)
        {
            ClusterInstancingProceduralDensityMapStreamerSample streamer = new ClusterInstancingProceduralDensityMapStreamerSample();

            CommandBuffer cmdBuffer = new CommandBuffer();
            Vector3       halfBoundSize = new Vector3(world.extentsXZ, world.maxHeight * 0.5f, world.extentsXZ);

            // Synchronous HeightMap generation
            var heightmap = new NativeArray<float>(world.textureResolution * world.textureResolution, Allocator.Temp);
            // Writes one float per texel in row-major order, matching how SetPixelData fills the
            // single-channel texture. It also reseeds UnityEngine.Random.
            ComputeHeight(ref heightmap, world.textureResolution, world.heightNoiseScale, world.heightSeed);
            // Linear (not sRGB), a single float channel and no mipmaps, so heights reach the
            // shaders unaltered.
            streamer.heightMap = new Texture2D(world.textureResolution, world.textureResolution, TextureFormat.RFloat, false, true);
            streamer.heightMap.name = "ProceduralHeightMap";
            streamer.heightMap.SetPixelData(heightmap, 0);
            streamer.heightMap.Apply(false, true);  // Upload to GPU and make it read-only
            // The Temp array is freed once its contents are on the texture.
            heightmap.Dispose();

            // Synchronous NormalMap generation
            streamer.normalMap = new RenderTexture(new RenderTextureDescriptor(world.textureResolution, world.textureResolution, RenderTextureFormat.ARGBFloat));
            streamer.normalMap.name = "ProceduralNormalMap";
            // Random write is needed because the kernel writes normals through _RWNormalMap;
            // Create allocates the texture before the dispatch is recorded.
            streamer.normalMap.enableRandomWrite = true;
            streamer.normalMap.Create();
            {
                var normalMap = new RenderTargetIdentifier(streamer.normalMap);
                DispatchNormal(cmdBuffer, computeNormalShader, "ComputeNormal", normalMap, streamer.heightMap, in world);
            }
            // Runs at once, so the normal map exists before the streamer is returned.
            UnityEngine.Graphics.ExecuteCommandBuffer(cmdBuffer);
            cmdBuffer.Dispose();
            streamer.world = world;
            return streamer;
        }
        // Releases the streaming resources.
        private static void DisposeWorldStreamer(ref ClusterInstancingProceduralDensityMapStreamerSample streamer)
        {
            // Reset must run before world and streamedTileIndices are cleared, since it walks the
            // loaded prefix and converts indices using world.tileCount.
            ClusterInstancingProceduralDensityMapStreamerSample.Reset(ref streamer);
            if (streamer.heightMap != null)
            {
                UnityEngine.Object.DestroyImmediate(streamer.heightMap);
                streamer.heightMap = null;
            }
            if (streamer.normalMap != null)
            {
                GraphicsHelper.DisposeRenderTexture(ref streamer.normalMap);
            }
            streamer.world = default;
            streamer.randomDensityMaps = null;
            streamer.streamedTileCount = 0;
            streamer.streamedTileIndices = null;
        }
        // Copies array of LODGroups
        private static ClusterInstancingWorldPrefabLODGroup[] GeneratePrefabLodGroup(in ClusterInstancingWorldPrefabLODGroup[] source, int count)
        {
            // Copies the first count entries; Array.Copy throws if count exceeds the source
            // length, and count 0 yields an empty array.
            var prefabLodGroup = new ClusterInstancingWorldPrefabLODGroup[count];
            Array.Copy(source, prefabLodGroup, count);

            return prefabLodGroup;
        }
        // Dispatches a compute shader Normal job
        private static void DispatchNormal(CommandBuffer cmdBuffer, ComputeShader shader, string kernelName, RenderTargetIdentifier normalMap, Texture2D heightmap, in ClusterInstancingProceduralDensityMapStreamerSample.World world)
        {
            // Texel spacing in world units: the default 100-unit world at 512 texels gives about
            // 0.195.
            float             metersPerPixel = (world.extentsXZ * 2) / world.textureResolution;
            ComputeKernel normalKernel = ComputeKernel.TryCreate(shader, kernelName);
            normalKernel.SetComputeTextureParam(cmdBuffer, Shader.PropertyToID("_WorldHeightMap"), heightmap);
            normalKernel.SetComputeTextureParam(cmdBuffer, Shader.PropertyToID("_RWNormalMap"), normalMap);
            cmdBuffer.SetComputeIntParam(shader, "_Resolution", world.textureResolution);
            cmdBuffer.SetComputeFloatParam(shader, "_MetersPerPixel", metersPerPixel);
            cmdBuffer.SetComputeFloatParam(shader, "_MaxHeight", world.maxHeight);
            // Dispatched over the full resolution by resolution texel grid.
            normalKernel.CeilDispatch(cmdBuffer, world.textureResolution, world.textureResolution, 1);
        }
        // Generates a noise bitmap for displacement
        private static Vector2 ComputeHeight(ref NativeArray<float> heightmap, int resolution, float noiseScale, int seed)
        {
            // Seeding makes the height map repeatable for a given seed, but it also resets the
            // shared UnityEngine.Random state that tile picks and density map choice use later.
            UnityEngine.Random.InitState(seed);

            var offsetX = UnityEngine.Random.Range(0, 1.0f) * resolution;
            var offsetZ = UnityEngine.Random.Range(0, 1.0f) * resolution;
            float minValue = float.PositiveInfinity;
            float maxValue = 0;
            for (var y = 0; y < resolution; ++y)
            {
                for (var x = 0; x < resolution; ++x)
                {
                    var i = y * resolution + x;
                    // noiseScale sets how many noise periods span the map. The seeded offsets
                    // shift the sampling by up to one map width.
                    var sample = Mathf.PerlinNoise((offsetX + x) / resolution * noiseScale, (offsetZ + y) / resolution * noiseScale);
                    // With resolution 512, noiseScale 1 and offsetX 256, x 0 samples 0.5 and x 511
                    // samples about 1.498 along the noise X axis.
                    heightmap[i] = sample;
                    minValue = Mathf.Min(minValue, sample);
                    maxValue = Mathf.Max(maxValue, sample);
                }
            }
            // Returns the range of observed samples; the minimum starts at positive infinity so
            // that the first sample replaces it.
            return new Vector2(minValue, maxValue);
        }

        #endregion
    }
}
