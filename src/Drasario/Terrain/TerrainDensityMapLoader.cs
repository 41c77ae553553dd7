/*
 * Registers a nested streamer with the graphics settings container while enabled, including in
 * edit mode, so density-map streaming can query terrain tiles. The streamer supplies a callback
 * bundle of static functions that bind the terrain's normal, height and density texture arrays to
 * a compute kernel, set a per-tile quad-tree index, and report bounds, centre and loaded state for
 * a tile key. Each of the five callbacks looks up the terrain loader at the world origin on every
 * call instead of caching it, so they follow whichever loader covers the origin at that moment.
 * Enabling creates, initializes and registers; disabling unregisters, resets and drops the
 * streamer.
 */
using System;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Graphics.ProceduralPlacement;
using Unity.Assertions;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Terrain
{
    /// <summary>
    /// With this attribute OnEnable and OnDisable also run in the editor outside play mode, so
    /// registration happens there too.
    /// </summary>
    [ExecuteInEditMode]
    public class TerrainDensityMapLoader : MonoBehaviour
    {
        public class TerrainDensityMapStreamer : ClusterInstancingProceduralDensityMapStreamer.ITileStreamer, IGraphicsSettings
        {
            /// <summary>
            /// Key for both Register and Unregister; the two calls pair up only when they use this
            /// key and the same streamer instance.
            /// </summary>
            public static readonly IGraphicsSettings.Type Type = IGraphicsSettings.CreateType("TerrainDensityMapStreamer");
            public static readonly ClusterInstancingProceduralPlacement.RequestType RequestType = ClusterInstancingProceduralPlacement.CreateRequestType("TerrainDensityMapStreamer");

            public static class Uniforms
            {
                public static readonly int DensityMapsProperty = Shader.PropertyToID("_DensityMaps");
                public static readonly int NormalMapsProperty = Shader.PropertyToID("_NormalMaps");
                public static readonly int HeightMapsProperty = Shader.PropertyToID("_HeightMaps");
                
                /// <summary>
                /// Set per tile in BindLocals, while the three map properties above are bound once
                /// per kernel in BindGlobals.
                /// </summary>
                public static readonly int AbsoluteTileIDProperty = Shader.PropertyToID("_AbsoluteTileID");
            }

            /// <summary>
            /// The delegates all point at static methods, so the bundle carries no instance state
            /// and each callback resolves the terrain loader itself when invoked.
            /// </summary>
            public ClusterInstancingProceduralDensityMapStreamer.TileStreamerCallback GetCallback()
            {
                return new ClusterInstancingProceduralDensityMapStreamer.TileStreamerCallback
                {
                    bindGlobals = BindGlobals,
                    bindLocals = BindLocals,
                    getTileBounds = GetTileBounds,
                    getTileWorldCenterPos = GetTileWorldCenterPos,
                    isTileLoaded = IsTileLoaded,
                };
            }

            /// <summary>
            /// Binds the terrain texture arrays; false means no valid loader, so the caller cannot
            /// run the kernel.
            /// </summary>
            private static bool BindGlobals(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel)
            {
                // Only the loader covering the world origin supplies textures, the same lookup
                // every other callback uses.
                TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(float3.zero);
                if(terrainLoader != null && terrainLoader.IsValid())
                {
                    // The texture arrays are read from the loader at bind time, so each bind uses
                    // whatever arrays the loader holds then.
                    kernel.SetComputeTextureParam(cmdBuffer, TerrainDensityMapStreamer.Uniforms.NormalMapsProperty, terrainLoader.NormalTextureArray.TextureArray);
                    kernel.SetComputeTextureParam(cmdBuffer, TerrainDensityMapStreamer.Uniforms.HeightMapsProperty, terrainLoader.HeightTextureArray.TextureArray);
                    kernel.SetComputeTextureParam(cmdBuffer, TerrainDensityMapStreamer.Uniforms.DensityMapsProperty, terrainLoader.DensityTextureArray.TextureArray);
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Unlike BindGlobals, this and the methods below do not check the loader for null or
            /// validity.
            /// </summary>
            private static void BindLocals(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
            {
                TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(float3.zero);
                // Tile keys map to quad-tree node indices through the LOD0 side size of the loaded
                // terrain file.
                int absoluteTileID = TerrainHelpers.GetAbsoluteQuadTreeNodeIndex(key.tileX, key.tileY, key.lodLevel, terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize);
                // Set through the command buffer on the kernel's shader, so the value takes effect
                // at this point in the buffer's command order.
                cmdBuffer.SetComputeIntParam(kernel.ComputeShader, TerrainDensityMapStreamer.Uniforms.AbsoluteTileIDProperty, absoluteTileID);
            }
            private static Bounds GetTileBounds(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
            {
                TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(float3.zero);
                float3 aTileOriginWorldPos = TerrainBigFileHelper.ComputeTileCenterWorldPosition(terrainLoader.TerrainBigFile, (byte)key.lodLevel, new Vector2Int((int)key.tileX, (int)key.tileY));
                // Tile size doubles per LOD level; e.g. 64 m tiles at LOD 2 give 256 m bounds, 1 m
                // tall.
                float tileSizeInWorldUnits = terrainLoader.TerrainBigFile.TileSizeInMeters * (1 << (byte)key.lodLevel);
                // The bounds are centred on the tile centre and extend half the size each way;
                // e.g. a 256 m tile spans 128 m on each side and 0.5 m above and below that
                // centre.
                return new Bounds(aTileOriginWorldPos, new Vector3(tileSizeInWorldUnits, 1f, tileSizeInWorldUnits));
            }
            private static float3 GetTileWorldCenterPos(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
            {
                TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(float3.zero);
                // Uses the same helper and arguments as GetTileBounds, so the reported centre
                // matches the bounds centre.
                return TerrainBigFileHelper.ComputeTileCenterWorldPosition(terrainLoader.TerrainBigFile, (byte)key.lodLevel, new Vector2Int((int)key.tileX, (int)key.tileY));
            }

            private static bool IsTileLoaded(in ClusterInstancingProceduralDensityMapStreamer.ITileStreamer streamer, in ClusterInstancingProceduralDensityMapStreamer.DensityMapKey key)
            {
                TerrainLoader terrainLoader = TrueSingleton<TerrainLoaderSingleton>.Instance.GetTerrainLoaderByPosition(float3.zero);
                // Same index formula as BindLocals, so the loaded check and the kernel refer to
                // the same quad-tree node.
                int absoluteTileID = TerrainHelpers.GetAbsoluteQuadTreeNodeIndex(key.tileX, key.tileY, key.lodLevel, terrainLoader.TerrainBigFile.QuadTreeLOD0SideSize);
                // Flag bit 4 in the CPU quad-tree data marks a tile as loaded.
                return (terrainLoader.QuadTreeCPUData[absoluteTileID].flags & 4) > 0;
            }
        }

        /// <summary>
        /// Kept so OnDisable unregisters the exact instance that OnEnable registered; null while
        /// the component is disabled.
        /// </summary>
        private TerrainDensityMapStreamer _streamer;

        /// <summary>
        /// Initializes the shared streamer before registering, and OnDisable undoes this in reverse
        /// order.
        /// </summary>
        private void OnEnable()
        {
            // A fresh streamer is made on every enable, so each enable and disable cycle registers
            // a new instance.
            _streamer = new TerrainDensityMapStreamer();
            ClusterInstancingProceduralDensityMapStreamer.Initialize();
            GraphicsSettingsContainer.Register<TerrainDensityMapStreamer>(TerrainDensityMapStreamer.Type, _streamer);
        }

        private void OnDisable()
        {
            GraphicsSettingsContainer.Unregister<TerrainDensityMapStreamer>(TerrainDensityMapStreamer.Type, _streamer);
            ClusterInstancingProceduralDensityMapStreamer.Reset();
            // With the reference cleared, nothing stays registered until the next OnEnable creates
            // another streamer.
            _streamer = null;
        }
    }
}
