/*
 * Records command-buffer work that draws terrain decals for one rectangular area over copies of
 * the already baked terrain albedo, normal and MRAO targets. BakeDecalsRuntime first scans the
 * given tiles only to learn whether any decal bounding rectangle overlaps the area, and returns
 * false without recording anything when none does. Otherwise it clears the decal height target and
 * binds the four decal targets with the terrain depth target. It then copies the three terrain
 * targets in, sets shared shader globals, and walks each tile's z-order layers in ascending order,
 * issuing mesh decal and quad decal draws. GetMaxZOrder lets both passes stop once past a tile's
 * highest layer.
 */
using Drasario.Common;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Terrain
{
    public class DecalsBaker
    {
        public const int FAR_BAKE_MIP_OFFSET_FROM_LOWER_MIP = 0;

        /// <summary>
        /// Slots are overwritten on every bake in the order albedo, normal, MRAO, height and then
        /// bound together as multiple render targets.
        /// </summary>
        private RenderTargetIdentifier[] _rtsRuntime = new RenderTargetIdentifier[4]; //PERF : no garbage generation this way. If ever we need dynamic characteristics we can return to an assignation solution

        public DecalsBaker()
        {
        }

        /// <summary>
        /// Returns the largest key present by walking ids 0 to 255 and counting down the entries
        /// found, so the id at which the count reaches zero is the highest key. For keys {0, 3, 7}
        /// the count goes 3, then 2 at id 0, 1 at id 3 and 0 at id 7, so 7 is returned. An empty
        /// dictionary skips the loop and yields -1.
        /// </summary>
        static int GetMaxZOrder<T>(SortedDictionary<byte, T> decalsPerZOrder)
        {
            var count = decalsPerZOrder.Count;
            for (int id = 0; id <= 255 && count > 0; id++)
            {
                if (decalsPerZOrder.ContainsKey((byte)id))
                {
                    count--;
                    if (count == 0)
                    {
                        return id;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false only when the decal albedo array is present and no mesh or quad decal of
        /// any listed tile overlaps areaToRender, and in that case nothing is recorded into cmd.
        /// Otherwise it returns true, including when the array is missing and nothing is recorded.
        /// Each tile value indexes NodesLinearDirectAccess, and null nodes or empty decal
        /// dictionaries are skipped. Within a tile, layer 0 is drawn first and higher z-order
        /// layers are drawn after it.
        /// </summary>
        public bool BakeDecalsRuntime(CommandBuffer cmd, TerrainBigFile terrainBigFile, int rtSideSize, Rect areaToRender, ref UnsafeList<int> tilesInBakingArea)
        {
            if (terrainBigFile?.DecalMaterialBigFile?.AlbedoTextureArray != null)
            {
                // first : count
                bool oneDecalAtLeastInBakingRegion = false;
                // The detection pass mirrors the draw pass below but only tests overlaps, so a
                // change to which decals get drawn must be made in both passes or the bake may be
                // skipped or run for nothing.
                foreach (var tile in tilesInBakingArea)
                {
                    var meshDecalsData = terrainBigFile.NodesLinearDirectAccess[tile]?.MeshDecalsData;
                    var quadDecalsData = terrainBigFile.NodesLinearDirectAccess[tile]?.QuadDecalsData;
                    var drawMeshDecals = meshDecalsData?.MeshDecals != null && meshDecalsData.MeshDecals.Count > 0;
                    var drawQuadDecals = quadDecalsData?.QuadDecals != null && quadDecalsData.QuadDecals.Count > 0;
                    var maxMeshZOrder = drawMeshDecals ? GetMaxZOrder(meshDecalsData.MeshDecals) : -1;
                    var maxQuadZOrder = drawQuadDecals ? GetMaxZOrder(quadDecalsData.QuadDecals) : -1;
                    if (drawMeshDecals || drawQuadDecals)
                    {
                        for (uint layerIndex = 0; layerIndex <= 255; layerIndex++)
                        {
                            // Once the layer index passes a kind's highest key, the flag turns
                            // false and stays false because it is ANDed with its previous value.
                            // With a highest mesh layer of 3 and a highest quad layer of 10, mesh
                            // lookups stop at layer 4 while quad lookups continue to 10.
                            drawMeshDecals = drawMeshDecals && ((int)layerIndex <= maxMeshZOrder);
                            drawQuadDecals = drawQuadDecals && ((int)layerIndex <= maxQuadZOrder);
                            if (drawMeshDecals && meshDecalsData.MeshDecals.ContainsKey((byte)layerIndex))
                            {
                                var decalsToRender = meshDecalsData.MeshDecals[(byte)layerIndex];
                                for (int decalIndex = 0; decalIndex < decalsToRender.Count; ++decalIndex)
                                {
                                    var meshDecalData = decalsToRender[decalIndex];
                                    if (meshDecalData.worldBounding.Overlaps(areaToRender))
                                    {
                                        oneDecalAtLeastInBakingRegion = true;
                                    }
                                }
                            }

                            if (drawQuadDecals && quadDecalsData.QuadDecals.ContainsKey((byte)layerIndex))
                            {
                                var quadDecalsToRender = quadDecalsData.QuadDecals[(byte)layerIndex];
                                // Quads are tested as one group per layer through the layer's
                                // combined bounding rectangle, and only when the layer holds at
                                // least one quad.
                                if (quadDecalsToRender.QuadsCount > 0 && quadDecalsToRender.worldBounding.Overlaps(areaToRender))
                                    oneDecalAtLeastInBakingRegion = true;
                            }

                            // One overlap is enough, so this break and the tile-level break below
                            // end the scan early.
                            if (oneDecalAtLeastInBakingRegion)
                                break;
                        }
                    }
                    if (oneDecalAtLeastInBakingRegion)
                        break;
                }

                if (!oneDecalAtLeastInBakingRegion)
                    return false;

                cmd.BeginSample("BakeDecalsRuntime");

                // Layer 0 draws with the opaque materials and every other layer with the
                // transparent ones.
                var meshopaq = terrainBigFile.BakeMeshDecalsRuntimeOpaqueMaterial;
                var meshtransp = terrainBigFile.BakeMeshDecalsRuntimeTransparentMaterial;
                var quadopaq = terrainBigFile.BakeQuadDecalsRuntimeOpaqueMaterial;
                var quadtransp = terrainBigFile.BakeQuadDecalsRuntimeTransparentMaterial;

                // Copy terrain material packs into decal material pack
                cmd.SetRenderTarget(BakingCommon.Uniforms.TerrainDecalsHeightRTProperty);
                // The decal height target is cleared to zero (color only, no depth) rather than
                // copied, since only albedo, normal and MRAO are copied from the terrain targets
                // below.
                cmd.ClearRenderTarget(false, true, Color.clear);
                _rtsRuntime[0] = BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty;
                _rtsRuntime[1] = BakingCommon.Uniforms.TerrainDecalsNormalRTProperty;
                _rtsRuntime[2] = BakingCommon.Uniforms.TerrainDecalsMRAORTProperty;
                _rtsRuntime[3] = BakingCommon.Uniforms.TerrainDecalsHeightRTProperty;
                // The array index order fixes which output each shader render target writes.
                cmd.SetRenderTarget(_rtsRuntime, BakingCommon.Uniforms.TerrainDepthRTProperty);
                // AlbedoHeightRT
                cmd.CopyTexture(BakingCommon.Uniforms.TerrainAlbedoRTProperty, BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty);
                // NormalRT
                cmd.CopyTexture(BakingCommon.Uniforms.TerrainNormalRTProperty, BakingCommon.Uniforms.TerrainDecalsNormalRTProperty);
                // MRAORT
                cmd.CopyTexture(BakingCommon.Uniforms.TerrainMRAORTProperty, BakingCommon.Uniforms.TerrainDecalsMRAORTProperty);

                bool decalHexTiling = false;
                // Hex tiling defaults to off when no TerrainQuality is available.
                TerrainQuality terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
                if(terrainQuality != null)
                {
                    decalHexTiling = terrainQuality.DecalHexTiling;
                }
                cmd.SetKeyword(ref TerrainGlobals.Keywords.DrasarioTerrainHextilingEnabledKeyword, decalHexTiling);


                cmd.SetGlobalInt(Uniforms.RtSideSizeProperty, rtSideSize);
                // Packs the area as (min x, min y, width, height), so a Rect at (100, 200) of size
                // 64 x 64 becomes (100, 200, 64, 64).
                cmd.SetGlobalVector(Uniforms.ZoneToRenderProperty, new Vector4(areaToRender.min.x, areaToRender.min.y, areaToRender.width, areaToRender.height));
                // Terrain normal required from flipbook decal
                cmd.SetGlobalTexture(Uniforms.TerrainNormalMapsProperty, terrainBigFile.TerrainLoader.NormalTextureArray.TextureArray);
                // Decal arrays input set here
                cmd.SetGlobalTexture(Uniforms.DecalAlbedoMapsProperty, terrainBigFile.DecalMaterialBigFile.AlbedoTextureArray.TextureArray);
                cmd.SetGlobalTexture(Uniforms.DecalNormalMapsProperty, terrainBigFile.DecalMaterialBigFile.NormalTextureArray.TextureArray);
                cmd.SetGlobalTexture(Uniforms.DecalMRAOHMapsProperty, terrainBigFile.DecalMaterialBigFile.MRAOHTextureArray.TextureArray);
                cmd.SetGlobalBuffer(Uniforms.MaterialsParametersProperty, terrainBigFile.DecalMaterialBigFile.GPUMaterialsParameters);

                // The draw pass follows the same tile and layer walk as the detection pass but
                // records draws instead of stopping at the first overlap.
                foreach (var tile in tilesInBakingArea)
                {
                    var meshDecalsData = terrainBigFile.NodesLinearDirectAccess[tile]?.MeshDecalsData;
                    var quadDecalsData = terrainBigFile.NodesLinearDirectAccess[tile]?.QuadDecalsData;
                    var drawMeshDecals = meshDecalsData?.MeshDecals != null && meshDecalsData.MeshDecals.Count > 0;
                    var drawQuadDecals = quadDecalsData?.QuadDecals != null && quadDecalsData.QuadDecals.Count > 0;
                    var maxMeshZOrder = drawMeshDecals ? GetMaxZOrder(meshDecalsData.MeshDecals) : -1;
                    var maxQuadZOrder = drawQuadDecals ? GetMaxZOrder(quadDecalsData.QuadDecals) : -1;
                    if (drawMeshDecals || drawQuadDecals)
                    {
                        // This is set once per tile, so every draw recorded for this tile's layers
                        // reads the same tile index.
                        cmd.SetGlobalInt(Uniforms.TileLOD0IndexProperty, tile);
                        for (uint layerIndex = 0; layerIndex <= 255; layerIndex++)
                        {
                            drawMeshDecals = drawMeshDecals && ((int)layerIndex <= maxMeshZOrder);
                            drawQuadDecals = drawQuadDecals && ((int)layerIndex <= maxQuadZOrder);
                            if (drawMeshDecals && meshDecalsData.MeshDecals.ContainsKey((byte)layerIndex))
                            {
                                var decalsToRender = meshDecalsData.MeshDecals[(byte)layerIndex];
                                for (int decalIndex = 0; decalIndex < decalsToRender.Count; ++decalIndex)
                                {
                                    var meshDecalData = decalsToRender[decalIndex];
                                    if (meshDecalData.worldBounding.Overlaps(areaToRender))
                                    {
                                        // Bit 0 of bitfield toggles the vertex color keyword for
                                        // each decal: a bitfield of 5 enables it and 4 disables
                                        // it.
                                        var useVertexColor = (decalsToRender[decalIndex].bitfield & 1) != 0;
                                        cmd.SetKeyword(ref Keywords.DrasarioTerrainUseVertexColorKeyword, useVertexColor);
                                        cmd.SetGlobalInt(Uniforms.MaterialIndexProperty, (int)decalsToRender[decalIndex].materialIndex);
                                        // Only the first entry of uvChannelType reaches the
                                        // shader.
                                        cmd.SetGlobalInt(Uniforms.UvTypeProperty, (int)decalsToRender[decalIndex].uvChannelType[0]);
                                        // Draws one instance of submesh 0 with pass 0. The keyword
                                        // and ints set just above must come first, because the
                                        // draw uses the global state recorded up to that point.
                                        cmd.DrawMeshInstancedProcedural(decalsToRender[decalIndex].mesh, 0, layerIndex == 0 ? meshopaq : meshtransp, 0, 1, null);
                                    }
                                }
                            }

                            if (drawQuadDecals && quadDecalsData.QuadDecals.ContainsKey((byte)layerIndex))
                            {
                                var quadDecalsToRender = quadDecalsData.QuadDecals[(byte)layerIndex];
                                // The quad buffer is bound before the count and overlap check, so
                                // it is set even for a layer that draws nothing.
                                cmd.SetGlobalBuffer(Uniforms.QuadsDataProperty, quadDecalsToRender.QuadDecalsGPUBuffer);
                                var instanceOffset = 0;
                                var instanceCount = quadDecalsToRender.QuadsCount;
                                // All quads of the layer are drawn in one instanced call starting
                                // at offset 0, gated only on the layer's whole bounding rectangle.
                                if (instanceCount > 0 && quadDecalsToRender.worldBounding.Overlaps(areaToRender))
                                {
                                    cmd.SetGlobalInt(Uniforms.InstanceOffsetProperty, instanceOffset);
                                    cmd.DrawMeshInstancedProcedural(quadDecalsData.QuadMesh, 0, layerIndex == 0 ? quadopaq : quadtransp, 0, instanceCount);
                                }
                            }
                            // Both flags are false only once the layer index exceeds both highest
                            // keys, so no later layer can hold decals for this tile.
                            if(!drawMeshDecals && !drawQuadDecals)
                                break; // Used for perf reasons, we basically break out of the for loop when we don't need more decals
                        }
                    }
                }

                cmd.EndSample("BakeDecalsRuntime");
            }
            return true;
        }

        /// <summary>
        /// Shader property ids are resolved once and reused for every bake.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int TileLOD0IndexProperty = Shader.PropertyToID("_TileLOD0Index");
            public static readonly int ZoneToRenderProperty = Shader.PropertyToID("_ZoneToRender");
            public static readonly int UvTypeProperty = Shader.PropertyToID("_UvType");
            public static readonly int TerrainNormalMapsProperty = Shader.PropertyToID("_TerrainNormalMaps");
            public static readonly int RtSideSizeProperty = Shader.PropertyToID("_RtSideSize");
            public static readonly int MaterialsParametersProperty = Shader.PropertyToID("_MaterialsParameters");
            public static readonly int MaterialIndexProperty = Shader.PropertyToID("_MaterialIndex");
            public static readonly int DecalAlbedoMapsProperty = Shader.PropertyToID("_DecalAlbedoMaps");
            public static readonly int DecalNormalMapsProperty = Shader.PropertyToID("_DecalNormalMaps");
            public static readonly int DecalMRAOHMapsProperty = Shader.PropertyToID("_DecalMRAOHMaps");

            public static readonly int InstanceOffsetProperty = Shader.PropertyToID("_InstanceOffset");
            public static readonly int QuadsDataProperty = Shader.PropertyToID("_QuadsData");
        }

        /// <summary>
        /// The keyword is created once and handed to SetKeyword for each mesh decal draw.
        /// </summary>
        public static class Keywords
        {
            public static GlobalKeyword DrasarioTerrainUseVertexColorKeyword = GlobalKeyword.Create("DRASARIO_TERRAIN_USE_VERTEX_COLOR");
        }
    }
}
