/*
 * Collects terrain-wide state into one GPU constant buffer plus global textures, buffers and
 * shader keywords that every camera's shaders and scripts share. BindToShaders is the per-view
 * entry point: it reads the terrain file, its loader, the camera's runtime virtual texture (RVT)
 * and the current TerrainQuality, then records all bindings into a command buffer. The constants
 * are built as one GlobalData value, written to a one-element NativeArray and uploaded through the
 * command buffer. The node-region start getters and BindConstantToComputeShader read that state
 * afterwards. Buffers are allocated in OnEnable and released in OnNullify.
 */
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using static Drasario.Terrain.TerrainGlobals.Keywords;
using static Drasario.Terrain.TerrainGlobals.Uniforms;

namespace Drasario.Terrain
{
    /// <summary>
    ///The big idea with this class is it provides globals to both shaders and scripts : states that all cameras need to know.
    /// </summary>
    public class TerrainGlobals : TrueSingleton<TerrainGlobals>
    {
        /// <summary>
        /// Full displacement range in world units; the shaders receive half of it as
        /// _DisplacementMaxHalfHeight.
        /// </summary>
        public const float DISPLACEMENT_MAX_HEIGHT = 0.25f;

        /// <summary>
        /// Property IDs are resolved once here, so command-buffer calls take an int and do no
        /// string lookup.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int QuadTreeGPUReadNodesDataProperty = Shader.PropertyToID("_QuadTreeGPUReadNodesData");
            public static readonly int AlbedoMapsProperty = Shader.PropertyToID("_AlbedoMaps");
            public static readonly int NormalMapsProperty = Shader.PropertyToID("_NormalMaps");
            public static readonly int HeightMapsProperty = Shader.PropertyToID("_HeightMaps");
            public static readonly int SplatMapsProperty = Shader.PropertyToID("_SplatMaps");
            public static readonly int DensityMapsProperty = Shader.PropertyToID("_DensityMaps");
            public static readonly int MRAOMapsProperty = Shader.PropertyToID("_MRAOMaps");
            public static readonly int TerrainGlobalsConstantBufferProperty = Shader.PropertyToID("_TerrainGlobalsConstantBuffer");
            public static readonly int QuadTreeGPUWriteNodesDataProperty = Shader.PropertyToID("_QuadTreeGPUWriteNodesData");
            public static readonly int GpuRequestsProperty = Shader.PropertyToID("_GpuRequests");
            public static readonly int RvtPhysical1Property = Shader.PropertyToID("_RvtPhysical1");
            public static readonly int RvtPhysical2Property = Shader.PropertyToID("_RvtPhysical2");
            public static readonly int RvtVirtualToPhysicalProperty = Shader.PropertyToID("_RvtVirtualToPhysical");
            public static readonly int RvtMipsStartIndexProperty = Shader.PropertyToID("_RvtMipsStartIndex");
            public static readonly int SubdivisionLevelsMaxDistFromCameraProperty = Shader.PropertyToID("_SubdivisionLevelsMaxDistFromCamera");
        }

        /// <summary>
        /// Bit flags packed into GlobalData._TerrainFlags; each value occupies its own bit so both
        /// can be set together (value 3).
        /// </summary>
        public enum GlobalDataFlags
        {
            Terrain_Enabled = 1 << 0,
            RVT_On = 1 << 1,
        }
        /// <summary>
        /// Memory layout, field order and sizes are read as-is by the shader-side constant buffer,
        /// so any field added, removed or reordered here changes the bytes the GPU sees.
        /// </summary>
        [System.Serializable] //Easier for debugging and unit-testing
        struct GlobalData //If you edit this, update its definition in shaders.
        {
            public Vector2 _WorldOffset; // First tile start world position
            public Vector2 _TerrainSize; // Terrain width and height in meters

            public uint _TerrainFlags;

            public float _TileLOD0Size;                  // Tile size in meters
            public uint _TerrainLOD0SquaredPowOf2SideInTiles; // Terrain tiles subdivisions at LOD 0

            public float _TextureSideSize; // Texture size for a tile
            public float _TexelRatioSize; // 1 / texture size
            public float _HeightTextureSideSize;
            public float _HeightTexelRatioSize;

            public uint _LODCOunt; // Terrain LOD level count

            public uint _PatchesPerTile;        // Terrain Patches per Tile
            public uint _PatchesPerTileSide;    // Terrain Patches per Tile side
            public float _DisplacementMaxHalfHeight;// Maxium Displacement when Applied on Full Height Range

            public float _RvtSideSizeInMeters;							// side size of RVT world space size in meters
            public Vector2 _RvtVirtualTextureWorldCenterPos;		    // world pos of RVT center
            public uint _RvtVirtualSideSizeInPages;						// virtual RVT side page count
            public int _RvtVirtualTotalNumberOfPages;					// virtual RVT page count
            public int _RvtMipCount;									// RVT Mip Count
            public uint _RvtPageSideSizeInTexels;							// Size of virtual page in texels
            public float _RvtPageTexelRatioSize;                 // ratio of Virtual Page Size ( 1 / pageSize)
            public uint  _RvtPageBorderSizeInTexels;                      // FeedBack Border ( seam only  ) to remove ( white/black disparities due to filtering ) 
            public float _RvtFeedbackMipBias;							// Mip bias given in RVT FeedbackParams
            public uint _RvtPhysicalSideSizeInPages;						// physical RVT side page count
            public uint _MaxResquestPerCategory;
            public uint _NodesToLoadStart;
            public uint _NodesToUnLoadStart;
            public uint _NodesVisibilitySetStart;
            public uint _NodesVisibilityClearStart;

            /// <summary>
            /// Byte size of the whole struct, used both to allocate the constant buffer and as the
            /// bind size.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf<GlobalData>();
        }

        /// <summary>
        /// Single-element constant buffer that receives _cpuGlobalData on each BindToShaders call.
        /// </summary>
        private ComputeBuffer _constantsBuffer;
        /// <summary>
        /// Persistent, uninitialized one-element CPU staging copy; element 0 holds meaningful
        /// values only after BindToShaders has written it.
        /// </summary>
        private NativeArray<GlobalData> _cpuGlobalData;

        /// <summary>
        /// Nine floats holding the quality's subdivision distance thresholds, exposed to shaders as
        /// _SubdivisionLevelsMaxDistFromCamera.
        /// </summary>
        private ComputeBuffer _displacementDistThresholds;
        private TerrainQuality _terrainQuality;
        /// <summary>
        /// Per-mip start offsets into the RVT page table; created lazily and rebuilt whenever the
        /// mip count changes.
        /// </summary>
        private GraphicsBuffer _rvtMipsStartIndex;

        /// <summary>
        /// Lazily resolves the quality object; BindToShaders reads the field, not this getter, so
        /// quality bindings appear only once this getter or a quality-change event has filled it.
        /// </summary>
        public TerrainQuality TerrainQuality //Hot Path
        {
            get
            {
                if(_terrainQuality == null)
                {
                    UpdateTerrainQualityRef();
                }

                return _terrainQuality;
            }
        }

        /// <summary>
        /// The four start values below index regions inside the GPU request data and mirror the
        /// offsets computed in BindToShaders; they are stale until that method has run.
        /// </summary>
        public uint NodesToLoadBufferStart => _cpuGlobalData[0]._NodesToLoadStart;
        public uint NodesToUnLoadBufferStart => _cpuGlobalData[0]._NodesToUnLoadStart;
        public uint NodesVisibilitySetBufferStart => _cpuGlobalData[0]._NodesVisibilitySetStart;
        public uint NodesVisibilityClearBufferStart => _cpuGlobalData[0]._NodesVisibilityClearStart;

        protected override void OnEnable()
        {
            // Guarded so that re-enabling does not allocate a second set of buffers.
            if (_constantsBuffer == null)
            {
                _constantsBuffer = new ComputeBuffer(1, GlobalData.Stride, ComputeBufferType.Constant);
                _constantsBuffer.name = "_constantsBuffer";

                // Uninitialized memory is enough here, because BindToShaders overwrites the whole
                // element before uploading it.
                _cpuGlobalData = new NativeArray<GlobalData>(1, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                _displacementDistThresholds = new ComputeBuffer(9, 4); // float 4 bytes
                _displacementDistThresholds.name = "_displacementDistThresholds";
            }
            // Subscribed on every enable and removed in OnNullify, keeping the quality reference
            // current after settings change.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
        }
        protected override void OnNullify()
        {
            // The constant buffer, staging array and threshold buffer are created together, so the
            // first one's presence decides whether all three are released.
            if (_constantsBuffer != null)
            {
                // Release the compute buffer.
                _constantsBuffer.Dispose();
                _constantsBuffer = null;

                _cpuGlobalData.Dispose();

                _displacementDistThresholds.Dispose();
                _displacementDistThresholds = null;
            }
            // The mip-start buffer has its own lifetime because it is only created once an RVT is
            // seen.
            if(_rvtMipsStartIndex != null)
            {
                _rvtMipsStartIndex.Dispose();
                _rvtMipsStartIndex = null;
            }
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
        }

        /// <summary>
        /// Records all terrain bindings for one camera; the command buffer must run before any draw
        /// or dispatch that reads them. Pass bindConstantBuffer = false to upload the constants
        /// without making them global, for example when BindConstantToComputeShader binds them
        /// instead.
        /// </summary>
        public void BindToShaders(CommandBuffer cmdBuffer, TerrainBigFile terrainBigfile, Camera camera, bool bindConstantBuffer = true)
        {
            // With no terrain file, or one not yet initialized, only the keyword is turned off and
            // the constants are neither rebuilt nor uploaded.
            if(terrainBigfile == null || terrainBigfile.Initialized == false)
            {
                cmdBuffer.SetKeyword(in DrasarioTerrainEnabled, false);
                return;
            }

            //Quad tree data given by Terrain Loader
            uint maxQuadTreeResquestsPerCategory = 0;
            TerrainLoader terrainLoader = terrainBigfile?.TerrainLoader;
            // Without a loader the keyword is off and the request count stays 0, which collapses
            // every node-region offset below to small constants.
            if (terrainLoader != null)
            { 
                maxQuadTreeResquestsPerCategory = terrainLoader.MaxGPUResquestPerCategory;
                cmdBuffer.SetKeyword(in DrasarioTerrainEnabled, true);

                cmdBuffer.SetGlobalBuffer(QuadTreeGPUReadNodesDataProperty, terrainLoader.QuadTreeCPUWriteGPUReadNodesData);
                cmdBuffer.SetGlobalBuffer(QuadTreeGPUWriteNodesDataProperty, terrainLoader.QuadTreeGPUWriteNodesData);
                cmdBuffer.SetGlobalBuffer(GpuRequestsProperty, terrainLoader.GPURequests);
                // The texture arrays may be absent; the null-conditional then binds null for that
                // slot.
                cmdBuffer.SetGlobalTexture(AlbedoMapsProperty, terrainLoader.AlbedoTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(NormalMapsProperty, terrainLoader.NormalTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(HeightMapsProperty, terrainLoader.HeightTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(SplatMapsProperty, terrainLoader.SplatTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(DensityMapsProperty, terrainLoader.DensityTextureArray?.TextureArray);
                cmdBuffer.SetGlobalTexture(MRAOMapsProperty, terrainLoader.MRAOTextureArray?.TextureArray);
            }
            else
            {
                cmdBuffer.SetKeyword(in DrasarioTerrainEnabled, false);
            }

            //RVT data
            TerrainRuntimeVirtualTexture terrainRuntimeVirtualTexture = camera != null ? terrainLoader?.GetViewRVT(camera, false) : null;
            if (terrainRuntimeVirtualTexture != null)
            {
                cmdBuffer.SetGlobalTexture(RvtPhysical1Property, terrainRuntimeVirtualTexture.Physical1);
                cmdBuffer.SetGlobalTexture(RvtPhysical2Property, terrainRuntimeVirtualTexture.Physical2);
                cmdBuffer.SetGlobalBuffer(RvtVirtualToPhysicalProperty, terrainRuntimeVirtualTexture.VirtualToPhysical);

                // Example: a virtual side of 64 pages with 3 mips gives starts 0, 4096 (64*64) and
                // 5120 (4096 + 32*32); each entry is the sum of the page counts of all finer mips.
                // The table is rebuilt only when the mip count changes.
                if (_rvtMipsStartIndex == null || _rvtMipsStartIndex.count != terrainRuntimeVirtualTexture.RvtVirtualMipCount)
                {
                    if(_rvtMipsStartIndex != null)
                    {
                        _rvtMipsStartIndex.Dispose();
                    }

                    _rvtMipsStartIndex = new GraphicsBuffer(GraphicsBuffer.Target.Structured, GraphicsBuffer.UsageFlags.None, 
                                                            terrainRuntimeVirtualTexture.RvtVirtualMipCount, 
                                                            sizeof(uint));
                    _rvtMipsStartIndex.name = "_rvtMipsStartIndex";

                    uint[] rvtMipsInitializer = new uint[terrainRuntimeVirtualTexture.RvtVirtualMipCount];
                    uint currentMipStart = 0;
                    for(int mipIndex = 0; mipIndex < terrainRuntimeVirtualTexture.RvtVirtualMipCount; mipIndex++)
                    {
                        rvtMipsInitializer[mipIndex] = currentMipStart;

                        uint currentMipSideSize = terrainRuntimeVirtualTexture.RvtVirtualSideSizeInPages >> mipIndex;
                        currentMipStart += currentMipSideSize * currentMipSideSize;
                    }
                    // Uploaded through the command buffer, so the data reaches the GPU in the same
                    // order as the draws that read it.
                    cmdBuffer.SetBufferData(_rvtMipsStartIndex, rvtMipsInitializer);
                }

                if(_rvtMipsStartIndex != null)
                {
                    cmdBuffer.SetGlobalBuffer(RvtMipsStartIndexProperty, _rvtMipsStartIndex);
                }
            }

            //Quality Settings
            {
                // Displacement on/off is set as a pair of opposite keywords, so exactly one of the
                // two variants is active.
                if(_terrainQuality != null)
                {
                    cmdBuffer.SetKeyword(in DrasarioTerrainDisplacementDisabledKeyword, !_terrainQuality.DoDisplacement);
                    cmdBuffer.SetKeyword(in DrasarioTerrainDisplacementEnabledKeyword, _terrainQuality.DoDisplacement);

                    cmdBuffer.SetBufferData(_displacementDistThresholds, _terrainQuality.SubdivisionDistThreshold);
                    cmdBuffer.SetGlobalBuffer(SubdivisionLevelsMaxDistFromCameraProperty, _displacementDistThresholds);
                }
            }

            //Set constant buffer parameters
            bool isRVTRelevant = terrainRuntimeVirtualTexture != null && (_terrainQuality != null ? _terrainQuality.UseRVT : true);
            // Every value is recomputed from scratch each call. Example node regions with
            // maxQuadTreeResquestsPerCategory = 10: load starts at 0, unload at 11, visibility-set
            // at 22 and visibility-clear at 22 + 1 + 20 = 43. The load and unload regions each
            // span 1 + max entries and the visibility-set region spans 1 + 2*max. Defaults without
            // quality are 256 patches per tile and a 16-patch side; with quality the side is the
            // rounded square root, so 64 patches gives 8.
            GlobalData terrainGlobalData = new GlobalData()
            {
                _WorldOffset = terrainBigfile != null ? terrainBigfile.TerrainWorldOffset : Vector2.zero,
                _TerrainSize = terrainBigfile != null
                    ? new Vector2(terrainBigfile.TerrainWidthInTiles * terrainBigfile.TileSizeInMeters, terrainBigfile.TerrainHeightInTiles * terrainBigfile.TileSizeInMeters)
                    : Vector2.zero,
                _TerrainFlags = (uint)((terrainBigfile != null ? (int)GlobalDataFlags.Terrain_Enabled : 0) | (isRVTRelevant ? (int)GlobalDataFlags.RVT_On : 0)),
                _TileLOD0Size = terrainBigfile != null ? terrainBigfile.TileSizeInMeters : 0,
                _TerrainLOD0SquaredPowOf2SideInTiles = terrainBigfile != null ? terrainBigfile.QuadTreeLOD0SideSize : 0,
                _TextureSideSize = terrainBigfile != null ? terrainBigfile.TextureSideSize : 0,
                _TexelRatioSize = terrainBigfile != null ? (1.0f / terrainBigfile.TextureSideSize) : 0,
                _HeightTextureSideSize = terrainBigfile != null ? (terrainBigfile.TextureSideSize + terrainBigfile.HeightmapAdditionnalSize) : 0,
                _HeightTexelRatioSize = terrainBigfile != null ? (1.0f / (terrainBigfile.TextureSideSize + terrainBigfile.HeightmapAdditionnalSize)) : 0,
                _LODCOunt = (uint)(terrainBigfile != null ? terrainBigfile.LODCount : 0),
                _PatchesPerTile = _terrainQuality != null ? _terrainQuality.PatchesPerTile : 256,
                _PatchesPerTileSide = (uint)(_terrainQuality != null ? Mathf.RoundToInt(Mathf.Sqrt(_terrainQuality.PatchesPerTile)) : 16),
                _DisplacementMaxHalfHeight = DISPLACEMENT_MAX_HEIGHT * 0.5f,
                _RvtSideSizeInMeters = isRVTRelevant ? terrainRuntimeVirtualTexture.RvtVirtualSideSizeInMeters : 0,
                _RvtVirtualTextureWorldCenterPos = isRVTRelevant ? terrainRuntimeVirtualTexture.VirtualTextureWorldCenterPos : Vector2.zero,
                _RvtVirtualSideSizeInPages = isRVTRelevant ? terrainRuntimeVirtualTexture.RvtVirtualSideSizeInPages : 0,
                _RvtVirtualTotalNumberOfPages = isRVTRelevant ? terrainRuntimeVirtualTexture.VirtualToPhysical.count : 0,
                _RvtMipCount = isRVTRelevant ? terrainRuntimeVirtualTexture.RvtVirtualMipCount : 0,
                _RvtPageSideSizeInTexels = 256,                                          // hardcoded RVT page size in texels
                _RvtPageTexelRatioSize =  0.00390625f,                              // ( 1 / pageSize)
                _RvtPageBorderSizeInTexels =1,                                             // Feedback Border ( seam only  ) to remove ( white/black disparities due to filtering ) 
                _RvtFeedbackMipBias = isRVTRelevant ? terrainRuntimeVirtualTexture.CurrentMipBias : 0,
                _RvtPhysicalSideSizeInPages = isRVTRelevant ? terrainRuntimeVirtualTexture.RvtPhysicalSidePageCount : 32,
                _MaxResquestPerCategory = maxQuadTreeResquestsPerCategory,
                _NodesToLoadStart = 0,
                _NodesToUnLoadStart = 1 + maxQuadTreeResquestsPerCategory,
                _NodesVisibilitySetStart = 2 * (1 + maxQuadTreeResquestsPerCategory),
                _NodesVisibilityClearStart = 2 * (1 + maxQuadTreeResquestsPerCategory) + 1 + 2 * maxQuadTreeResquestsPerCategory,
            };
            // Staged in the persistent array and uploaded with SetBufferData, so the GPU copy
            // changes when the command buffer executes, not when this line runs.
            _cpuGlobalData[0] = terrainGlobalData;
            cmdBuffer.SetBufferData(_constantsBuffer, _cpuGlobalData);

            if(bindConstantBuffer)
            {
                cmdBuffer.SetGlobalConstantBuffer(_constantsBuffer, TerrainGlobalsConstantBufferProperty, 0, GlobalData.Stride);
            }
        }

        /// <summary>
        /// Binds the constant buffer last filled by BindToShaders to a compute shader; call it
        /// after BindToShaders has been recorded so the buffer holds this frame's data.
        /// </summary>
        public void BindConstantToComputeShader(CommandBuffer cmdBuffer, ComputeShader shader)
        {
            cmdBuffer.SetComputeConstantBufferParam(shader, TerrainGlobalsConstantBufferProperty, _constantsBuffer, 0, GlobalData.Stride);
        }



        private void OnQualityChanged()
        {
            UpdateTerrainQualityRef();
        }

        /// <summary>
        /// Returns null while GraphicsQuality is not initialized, so the getter retries on its next
        /// access.
        /// </summary>
        private void UpdateTerrainQualityRef()
        {
            _terrainQuality = GraphicsQuality.IsInitialized 
                ? GraphicsQuality.GetQuality<TerrainQuality>(null, true) 
                : null;
        }

        /// <summary>
        /// Global keywords shared by every terrain shader variant; Enabled and the two displacement
        /// keywords are toggled in BindToShaders.
        /// </summary>
        public static class Keywords
        {
            public static GlobalKeyword DrasarioTerrainEnabled = GlobalKeyword.Create("DRASARIO_TERRAIN_ENABLED");            // Enable/disable the terrain subsystem

            public static readonly GlobalKeyword DrasarioTerrainDisplacementDisabledKeyword = GlobalKeyword.Create("DRASARIO_TERRAIN_DISPLACEMENT_DISABLED");        // Enable/disable world displacement

            public static GlobalKeyword DrasarioTerrainDisplacementEnabledKeyword = GlobalKeyword.Create("DRASARIO_TERRAIN_DISPLACEMENT_ENABLED");        // Enable/disable world displacement

            public static GlobalKeyword DrasarioTerrainForceUseFarBakingKeyword = GlobalKeyword.Create("DRASARIO_TERRAIN_FORCE_USE_FAR_BAKING");    // Force the use of far baking, allowing to see terrain further away

            public static GlobalKeyword DrasarioTerrainHextilingEnabledKeyword = GlobalKeyword.Create("DRASARIO_TERRAIN_HEXTILING_ENABLED");    // Enable use of hextiling for texture tiling
        }

    }
}
