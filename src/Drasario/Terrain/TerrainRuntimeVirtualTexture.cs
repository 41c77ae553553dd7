/*
 * Streams a terrain texture centred on the camera, one page at a time. GPU feedback lists the
 * virtual pages that rendering needs, and the CPU reads that list back. A capped number of missing
 * pages per frame are baked from splatmaps and decals into a pool of 256-texel pages held in two
 * physical textures. Update runs each frame in this order: read feedback, bake, clear the feedback
 * buffers, and shift the whole page mapping when the camera drifts more than a margin from the
 * texture centre. Mapping changes go to a CPU indirection array and an intermediate GPU buffer,
 * and AsyncUpdate later copies them, region by region or in full, into the buffer shaders sample.
 * Native containers, GPU buffers and pool textures are created in the constructor and are freed
 * only by Release.
 */
using System;
using Drasario.Graphics;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using static Drasario.Graphics.NativeGraphics;
using static Drasario.Graphics.StreamingVirtualTextures.StreamingVirtualTexturePhysical;


#pragma warning disable 0414

namespace Drasario.Terrain
{
	public class TerrainRuntimeVirtualTexture
	{
		//virtual texture tile feedback data
		public struct FeedbackReturnedData
		{
			/// <summary>
			/// Holds one virtual page key, so Stride is 4 bytes and the buffer layout matches the
			/// uint readback used in Update.
			/// </summary>
			private uint _mip_pageIndexInMip;
			
			public static readonly int Stride = UnsafeUtility.SizeOf<FeedbackReturnedData>();
		}

		public struct FeedbackPageUseFlags
		{
			/// <summary>
			/// One 32-bit word of the page-needed bit field, which has one bit per virtual page
			/// across every mip.
			/// </summary>
			private uint _UsedPageBitField;
			
			public static readonly int Stride = UnsafeUtility.SizeOf<FeedbackPageUseFlags>();
		}

		public struct VirtualToPhysicalIndrectionGPUEntry
		{
			/// <summary>
			/// One indirection entry: the physical page index of a virtual page, or
			/// INVALID_VIRTUAL_PAGE.
			/// </summary>
			private uint _physicalPageIndex;
			
			public static readonly int Stride = UnsafeUtility.SizeOf<VirtualToPhysicalIndrectionGPUEntry>();
		}

		/// <summary>
		/// Tag given to both the acquire and the release of the two temporary page render textures.
		/// </summary>
		private static readonly string Identifier = "Terrain/RVT";

		/// <summary>
		/// Pages are square in both the virtual space and the pool, so a pool with an 8192-texel
		/// side holds 32 by 32 pages.
		/// </summary>
		public const uint PAGE_SIDE_SIZE_IN_TEXELS = 256;
		/// <summary>
		/// The bake area of a page is widened by this many texels on each side; UpdateBakings
		/// converts it to meters per mip.
		/// </summary>
		public const uint PAGE_BORDER_SIZE = 1;
		
		/// <summary>
		/// Used only when no TerrainQuality is set; otherwise the quality's
		/// RvtMaxPageBakingPerFrame caps the bakes per Update.
		/// </summary>
		public const uint DEFAULT_MAX_PAGE_BAKING_PER_FRAME = 4u;

		/// <summary>
		/// Marks an empty slot in both the virtual-to-physical array and the physical-to-virtual
		/// list; InitPagesData produces it by filling memory with 0xff bytes.
		/// </summary>
		private const uint INVALID_VIRTUAL_PAGE = uint.MaxValue;
		
		//RVT tile size in meter (because 1 texel of splatmap fit in 1 meter, then RvtPageSideSizeInTexels = RvtPageSideSizeInMeters
		public const float TILE_BAKING_MARGIN_IN_METER = 20f; //Margin to verify if there's terrain tiles overlapping with a runtime RVT page for baking
		/// <summary>
		/// The constructor rounds this up to whole pages; camera drift beyond it on either axis
		/// triggers a re-offset in Update.
		/// </summary>
		public const float DESIRED_VIRTUAL_SIDE_SIZE_MARGIN_FOR_REOFFSETTING_IN_METER = 64f;
		/// <summary>
		/// Ratios of the pool page count, turned into page counts by the constructor. Start and
		/// stop thresholds differ so the precision state does not flip every frame.
		/// </summary>
		public const float REQUIRED_PAGE_USAGE_RATIO_TO_START_LOWERING_PRECISION = 0.6f;
		public const float REQUIRED_PAGE_USAGE_RATIO_TO_STOP_LOWERING_PRECISION = 0.4f;
		public const float REQUIRED_PAGE_USAGE_RATIO_TO_START_INCREASING_PRECISION = 0.3f;
		public const float REQUIRED_PAGE_USAGE_RATIO_TO_STOP_INCREASING_PRECISION = 0.5f;
		/// <summary>
		/// Mip bias units per second, scaled by Time.deltaTime and clamped between the two limits
		/// below.
		/// </summary>
		public const float MIP_BIAS_CHANGE_SPEED = 0.5f;
		public const float MIP_BIAS_LOW_LIMIT = -1f;
		public const float MIP_BIAS_HIGH_LIMIT = 2f;

		/// <summary>
		/// Shader property IDs shared by the compute kernels and the temporary page render
		/// textures.
		/// </summary>
		static class Uniforms
		{
			public static readonly int RvtVirtualPageNeededFlagsDataProperty = Shader.PropertyToID("_RvtVirtualPageNeededFlagsData");
			public static readonly int RvtFeedbackDataProperty = Shader.PropertyToID("_RvtFeedbackData");
			public static readonly int RvtVirtualPageNeededFlagsDWordCountProperty = Shader.PropertyToID("_RvtVirtualPageNeededFlagsDWordCount");
			public static readonly int RvtFeedbackDataCountProperty = Shader.PropertyToID("_RvtFeedbackDataCount");
			public static readonly int RvtPhysicalRT1Property = Shader.PropertyToID("_RVTPhysicalRT1");
			public static readonly int RvtPhysicalRT2Property = Shader.PropertyToID("_RVTPhysicalRT2");
			public static readonly int RvtIntermediateVirtualToPhysicalProperty = Shader.PropertyToID("_RvtIntermediateVirtualToPhysical");
			public static readonly int RvtUpdateOffsetInPagesProperty = Shader.PropertyToID("_RvtUpdateOffsetInPages");
			public static readonly int RvtRWVirtualToPhysicalProperty = Shader.PropertyToID("_RvtRWVirtualToPhysical");
		}
		
		/// <summary>
		/// Until the clear kernels have run once, Update skips reading feedback, because the
		/// buffers have not yet been cleared.
		/// </summary>
		private bool _gpuBufferNeedInitialisation = true;
		
		/// <summary>
		/// The count member sizes the per-type arrays and bounds every loop over types.
		/// </summary>
		private enum PhysicalTextureTypes
		{
			Physical1,	//[albedo.r, roughness, normal.x]
			Physical2,	//[albedo.g, metalness, normal.y]
			count
		}

		/// <summary>
		/// One pool texture per type, indexed by casting PhysicalTextureTypes to int.
		/// </summary>
		private GraphicsUploadTexture[] _rvtPhysicalTextures = new GraphicsUploadTexture[(int)PhysicalTextureTypes.count];

		public Texture2D Physical1 => GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[(int)PhysicalTextureTypes.Physical1]);
		public Texture2D Physical2 => GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[(int)PhysicalTextureTypes.Physical2]);

		/// <summary>
		/// When true, AsyncUpdate rewrites the whole shader-visible indirection buffer instead of
		/// only the regions of the queued keys.
		/// </summary>
		private bool _virtualToPhysicalFullUpdate = true;
		/// <summary>
		/// Reused (x, y) offset in mip-0 pages that is passed to the indirection update kernel.
		/// </summary>
		private readonly int[] _virtualToPhysicalUpdateOffset = new int[2];
		
		/// <summary>
		/// The buffer shaders sample; only the update kernel in AsyncUpdate and InitPagesData write
		/// it.
		/// </summary>
		public GraphicsBuffer VirtualToPhysical => _rvtVirtualToPhysicalGPUData;
		
		public GraphicsBuffer RvtVirtualPageNeededFlagsData => _rvtVirtualPageNeededFlagsData; //Tell which tile of the virtual texture are needed to render what's seen by the camera
		public uint RvtVirtualSideSizeInTexels => _rvtVirtualSideSizeInTexels;
		public uint RvtVirtualSideSizeInPages => _rvtVirtualSideSizeInPages;

		/// <summary>
		/// Example: 4096 texels at 4 texels per meter gives 1024 m.
		/// </summary>
		public float RvtVirtualSideSizeInMeters => _rvtVirtualSideSizeInTexels / (float)_texelCountPerMeter;
		/// <summary>
		/// Only X and Z of the stored centre; the values are infinite until the first Update sets
		/// the centre.
		/// </summary>
		public Vector2 VirtualTextureWorldCenterPos => new Vector2(_rvtVirtualTextureWorldCenterPos.x, _rvtVirtualTextureWorldCenterPos.z);

		public int RvtVirtualMipCount => _rvtVirtualMipCount;

		public uint RvtPhysicalSideSizeInTexels => _rvtPhysicalSideSizeInTexels;
		public uint RvtPhysicalSidePageCount => _rvtPhysicalSidePageCount;
		
		public bool Compressed => _compressed;

		public uint TexelCountPerMeter => _texelCountPerMeter;

		/// <summary>
		/// Rises while too many pages are requested and falls while few are; see
		/// UpdateDynamicMipBias.
		/// </summary>
		public float CurrentMipBias => _currentMipBias;


		/// <summary>
		/// Sizes the virtual and physical spaces from quality settings, allocates every container
		/// and GPU buffer, starts with nothing mapped, then creates the kernels, pool textures and
		/// the optional BC7 compressor. Nothing is baked here; the first feedback is read no
		/// earlier than the second Update.
		/// </summary>
		public unsafe TerrainRuntimeVirtualTexture(TerrainBigFile terrainBigFile)
		{
			_terrainBigFile = terrainBigFile;

			// Compression needs native plugin support and, when a quality asset exists, its
			// CompressRVT flag as well.
			_compressed = NativeFallbackHelper.IsNativeSupported();
			_texelCountPerMeter = 1024u;
			_rvtPhysicalSideSizeInTexels = 8192u;
			int maxLoadedNodes = 512;
			float maxRVTLOD = 500f;

			TerrainQuality terrainQuality = TerrainGlobals.Instance.TerrainQuality;
			if (terrainQuality != null)
			{
				_texelCountPerMeter = terrainQuality.RvtTexelCountPerMeter;
				_rvtPhysicalSideSizeInTexels = terrainQuality.RvtPhysicalTexturesSideSize;
				_compressed &= terrainQuality.CompressRVT;
				maxLoadedNodes = terrainQuality.MaximumLoadedNodes;
				// The first LOD distance threshold is the texture's half-width in meters, 500 m by
				// default.
				maxRVTLOD = terrainQuality.TerrainLODDistThreshold.Length > 0 ? terrainQuality.TerrainLODDistThreshold[0] : 500f;
			}

			// Capacity only; RetrieveTilesInArea refills the list for each page it bakes.
			_tilesInBakingArea = new UnsafeList<int>(maxLoadedNodes, Allocator.Persistent);

			//compute delta mip to match splatmap texel density
			float texelsLog2 = Mathf.Log(1024f, 2);
			// Example: at 1024 texels per meter, 10 - (10 + 1) is negative and clamps to 0. At 64
			// texels per meter, 10 - (6 + 1) = 3, so 3 is added to each page's mip when calling
			// the splatmap baker.
			float splatmapLog2 = Mathf.Log(_texelCountPerMeter, 2) + 1;
			_deltaMipToMatchRVTTexelDensityForDetails = (uint)Mathf.Max(0f, texelsLog2 - splatmapLog2);

			// Sentinel value that Update replaces with the camera position on its first call.
			_rvtVirtualTextureWorldCenterPos = Vector3.positiveInfinity;

			// Example: 8192 / 256 = 32 pages per side and 1024 pages in the pool. Integer division
			// drops any remainder of the side.
			_rvtPhysicalSidePageCount = _rvtPhysicalSideSizeInTexels / PAGE_SIDE_SIZE_IN_TEXELS;
			_rvtPhysicalPagesCount = _rvtPhysicalSidePageCount * _rvtPhysicalSidePageCount;

			// With 1024 pool pages this gives 614 to start lowering precision, 409 to stop, 307 to
			// start raising it and 512 to stop. The cast truncates.
			_requiredPageCountToStartLoweringPrecision = (uint)(_rvtPhysicalPagesCount * REQUIRED_PAGE_USAGE_RATIO_TO_START_LOWERING_PRECISION);
			_requiredPageCountToStopLoweringPrecision = (uint)(_rvtPhysicalPagesCount * REQUIRED_PAGE_USAGE_RATIO_TO_STOP_LOWERING_PRECISION);
			_requiredPageCountToStartIncreasingPrecision = (uint)(_rvtPhysicalPagesCount * REQUIRED_PAGE_USAGE_RATIO_TO_START_INCREASING_PRECISION);
			_requiredPageCountToStopIncreasingPrecision = (uint)(_rvtPhysicalPagesCount * REQUIRED_PAGE_USAGE_RATIO_TO_STOP_INCREASING_PRECISION);

			// Capacity only; InitPagesData fills it with every pool page index.
			_physicalPagesFreeList = new UnsafeList<uint>((int)_rvtPhysicalPagesCount, Allocator.Persistent);

			_physicalToVirtualPage = new UnsafeList<uint>((int)_rvtPhysicalPagesCount, Allocator.Persistent);
			// Resized so that each physical page index can be used directly; InitPagesData sets
			// every slot to INVALID_VIRTUAL_PAGE.
			_physicalToVirtualPage.Resize((int)_rvtPhysicalPagesCount);

			_replaceCandidates = new UnsafeList<ReplaceCandidate>(4, Allocator.Persistent);
			_virtualPagesNeededNoOrder = new UnsafeHashSet<uint>((int)_rvtPhysicalPagesCount, Allocator.Persistent);
			_virtualPagesNeeded = new UnsafeList<uint>((int)_rvtPhysicalPagesCount, Allocator.Persistent);
			// At most 64 keys are queued before Update falls back to a full indirection update.
			_virtualToPhysicalChangedPages = new UnsafeList<uint>(MaxIncrementalVirtualToPhysicalUpdates, Allocator.Persistent);

			_existingVirtualPagesInfo = new UnsafeHashMap<uint, VirtualPageInfo>((int)_rvtPhysicalPagesCount, Allocator.Persistent);

			_rvtShiftVirtualPagesToRemove = new UnsafeHashSet<uint>((int)_rvtPhysicalPagesCount, Allocator.Persistent);
			_rvtShiftVirtualPagesToAdd = new UnsafeHashMap<uint, VirtualPageInfo>((int)_rvtPhysicalPagesCount, Allocator.Persistent);

			_splatMapBaker = new SplatMapBaker(terrainBigFile.BakeSplatMapRuntimeShader, false);
			_decalsBaker = new DecalsBaker();

			//RVT virtual texture size in meter
			float currentVirtualSideSizeInMeters = maxRVTLOD * 2;
			//RVT virtual side size in texels
			_rvtVirtualSideSizeInTexels = (uint)currentVirtualSideSizeInMeters * _texelCountPerMeter;
			//RVT virtual side size in pages
			_rvtVirtualSideSizeInPages = (_rvtVirtualSideSizeInTexels + PAGE_SIDE_SIZE_IN_TEXELS - 1) / PAGE_SIDE_SIZE_IN_TEXELS;
			//Page count must be a power of 2
			_rvtVirtualSideSizeInPages = (uint)Mathf.NextPowerOfTwo((int)_rvtVirtualSideSizeInPages);

			//material need because of texture lod offset
			//ugly but handle the precision the same way as TerrainVirtualTexture
			_rvtVirtualMipCount = TextureHelper.GetTextureMipmapsCount((int)_rvtVirtualSideSizeInPages, (int)_rvtVirtualSideSizeInPages);

			//Texel count side must be recomputed
			_rvtVirtualSideSizeInTexels = _rvtVirtualSideSizeInPages * PAGE_SIDE_SIZE_IN_TEXELS;
			//Total texels count makes PageSizeInTexel*PageSizeInTexel per 1 integer of 32bits => one 32bits uint = one virtual tile
			int textureTotalTexelCountWithQuadTreeLod0Size = TextureHelper.GetTextureTotalNumberOfTexels((int)_rvtVirtualSideSizeInPages, (int)_rvtVirtualSideSizeInPages);

			//rvtVirtualSideSizeMarginForReoffsettingInMeter must be aligned on page to render
			float texelDensitySizeInMeters = (PAGE_SIDE_SIZE_IN_TEXELS / (float)_texelCountPerMeter);    //4page size in meter
			// Example at 4 texels per meter with a 500 m LOD: a 1000 m side gives 4000 texels,
			// which is 16 pages (already a power of two) and is recomputed to 4096 texels. One
			// page spans 64 m, so the margin is 64 m. At 1024 texels per meter a page is 0.25 m
			// and the margin is 256 pages, still 64 m. At 3 texels per meter a page is about 85.3
			// m, and the margin grows to one page.
			_virtualSideSizeMarginForReoffsettingInMeter = texelDensitySizeInMeters * Mathf.Ceil(DESIRED_VIRTUAL_SIDE_SIZE_MARGIN_FOR_REOFFSETTING_IN_METER / texelDensitySizeInMeters);

			//build buffer to store vt requests
			//so? use buffer to keep page needed data
			_rvtFeedbackData = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1 + (int)_rvtPhysicalPagesCount, FeedbackReturnedData.Stride);
			// Element 0 holds the count of requested pages, followed by room for one key per pool
			// page; GetFeedbackData clamps the count to that room.
			_rvtFeedbackData.name = nameof(_rvtFeedbackData);

			// One bit per virtual page over all mips, rounded up to whole 32-bit words; for
			// example, 341 pages need (341 + 31) / 32 = 11 words.
			_rvtVirtualPageNeededFlagsData = new GraphicsBuffer(GraphicsBuffer.Target.Structured, (textureTotalTexelCountWithQuadTreeLod0Size + sizeof(uint)*8 - 1)/(sizeof(uint)*8), FeedbackPageUseFlags.Stride);
			_rvtVirtualPageNeededFlagsData.name = nameof(_rvtVirtualPageNeededFlagsData);

			_gpuBufferNeedInitialisation = true;

			//We use a uint array to store the indirection because we will need to manually update parts of it in real time
			//The indirection table can be updated every frame if we need to do that
			_rvtVirtualToPhysicalCPUData = new uint[textureTotalTexelCountWithQuadTreeLod0Size];
			
			//Intermediate buffer is used by async compute shader to regather changes
			_rvtIntermediateVirtualToPhysicalGPUData = new GraphicsBuffer(GraphicsBuffer.Target.Structured, textureTotalTexelCountWithQuadTreeLod0Size, VirtualToPhysicalIndrectionGPUEntry.Stride);
			// Receives single-entry or whole-array uploads from the CPU array; AsyncUpdate's
			// kernel reads from it into the shader buffer.
			_rvtIntermediateVirtualToPhysicalGPUData.name = nameof(_rvtIntermediateVirtualToPhysicalGPUData);
			
			//Buffer representing virtual texture OTT (a single channel texture) that contain the indirection to the pool textures.
			_rvtVirtualToPhysicalGPUData = new GraphicsBuffer(GraphicsBuffer.Target.Structured, textureTotalTexelCountWithQuadTreeLod0Size, VirtualToPhysicalIndrectionGPUEntry.Stride);
			_rvtVirtualToPhysicalGPUData.name = "_RvtVirtualToPhysical";
			
			// Must come after the CPU array and both indirection buffers exist, since it fills all
			// three.
			InitPagesData();

			//RVT compute shader
			_rvtComputeShader = terrainBigFile.TerrainRVTComputeShader;
			// Without a compute shader no kernel is created. The clear step in Update then never
			// runs, _gpuBufferNeedInitialisation stays true, and feedback is never read.
			if (_rvtComputeShader != null)
			{
				if (!ComputeKernel.IsValid(in _rvtFeedbackInitVirtualPageNeededFlagsKernel))
				{
					_rvtFeedbackInitVirtualPageNeededFlagsKernel = ComputeKernel.TryCreate(_rvtComputeShader, "RVTFeedbackInitPageNeededFlags");
				}
				if (!ComputeKernel.IsValid(in _rvtFeedbackInitFeedbackDataKernel))
				{
					_rvtFeedbackInitFeedbackDataKernel = ComputeKernel.TryCreate(_rvtComputeShader, "RVTFeedbackInitFeedbackData");
				}
				if (!ComputeKernel.IsValid(in _rvtFeedbackGatherKernel))
				{
					_rvtFeedbackGatherKernel = ComputeKernel.TryCreate(_rvtComputeShader, "RVTFeedbackGather");
				}
				if (!ComputeKernel.IsValid(in _rvtUpdateVirtualToPhysicalKernel))
				{
					_rvtUpdateVirtualToPhysicalKernel = ComputeKernel.TryCreate(_rvtComputeShader, "RVTUpdateVirtualToPhysical");
				}
				if (!ComputeKernel.IsValid(in _rvtHeightBlendDecalsToTerrainAndPack))
				{
					_rvtHeightBlendDecalsToTerrainAndPack = ComputeKernel.TryCreate(_rvtComputeShader, "RVTHeightBlendDecalsToTerrainAndPack");
				}
			}

			//Pool creation
			for (PhysicalTextureTypes type = PhysicalTextureTypes.Physical1; type < PhysicalTextureTypes.count; ++type)
			{
				// Both compressed pool textures use BC7; the uncompressed ones use RGBA8.
				if (_compressed)
				{
					GraphicsFormat format = GraphicsFormat.None;
					switch (type)
					{
						case PhysicalTextureTypes.Physical1: format = GraphicsFormat.RGBA_BC7_UNorm; break;
						case PhysicalTextureTypes.Physical2: format = GraphicsFormat.RGBA_BC7_UNorm; /*use as data*/ break;
					}
		
					TextureDescription description = PhysicalTexture.GetDescription(_rvtPhysicalSideSizeInTexels, format);
					_rvtPhysicalTextures[(int)type] = GraphicsUploadTexture.Create(&description, 0);
				}
				else
				{
					TextureDescription description = PhysicalTexture.GetDescription(_rvtPhysicalSideSizeInTexels, GraphicsFormat.R8G8B8A8_UNorm);
					_rvtPhysicalTextures[(int)type] = GraphicsUploadTexture.Create(&description, 0);
				}
				GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[(int)type]).name = "rvtPhysical_" + type;
			}

			_doHeightBlendKeyword = new LocalKeyword(_rvtComputeShader, "DRASARIO_TERRAIN_DO_HEIGHT_BLEND");
			
			// The native wrapper is the copy source for the readback, which holds as many uints as
			// the feedback buffer: one plus the pool page count.
			_rvtFeedbackDataNative = NativeUnityResource.GraphicsBuffer.Create(_rvtFeedbackData);
			_rvtFeedbackDataReadback = GraphicsReadback<uint>.Create((uint)_rvtFeedbackData.count);

			//BCn compression
			if (_compressed)
			{
				_bcnCompresser = new BCnCompresser(BCnCompresser.Quality.Fast);
				
				// Capacity given to the compressor; UpdateBakings passes the same 4096 as the line
				// stride.
				uint compressedBufferCapacity = 4096u;
				_bcnCompresser.InitGPUBuffers(compressedBufferCapacity, 0);
				
				_bcnCompressedBufferNative = NativeUnityResource.GraphicsBuffer.Create(_bcnCompresser.FinalOutputBuffer);

				for (int physicalTextureIndex = 0; physicalTextureIndex < _rvtPhysicalTextures.Length; physicalTextureIndex++)
				{
					// One copy description per pool texture: a single 256 by 256 region in that
					// texture's format, used when copying compressed data into the pool.
					_bcnCompressedBufferNativeDesc[physicalTextureIndex] = new TextureDescription
					{
						width = PAGE_SIDE_SIZE_IN_TEXELS,
						height = PAGE_SIDE_SIZE_IN_TEXELS,
						format = NativeGraphicsHelper.GetTextureFormat(GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[physicalTextureIndex]).graphicsFormat),
						mipCount = 1u,
						clear = default,
						depthOrSlice = 1u,
						dimension = Drasario.Graphics.NativeGraphics.TextureDimension.Tex2D,
						flags = TextureFlags.None,
						resourceFlags = ResourceFlags.None
					};
				}
			}

			_currentMipBias = 0.0f;
		}

		~TerrainRuntimeVirtualTexture()
		{
			
		}

		/// <summary>
		/// Frees the GPU buffers, pool textures, compressor and native containers. It must be
		/// called explicitly, since the finaliser frees nothing.
		/// </summary>
		public void Release()
		{
			if (_rvtFeedbackData != null)
			{
				// The native wrapper and the readback refer to the feedback buffer, so they are
				// disposed before it is released.
				NativeUnityResource.GraphicsBuffer.Dispose(ref _rvtFeedbackDataNative);
				GraphicsReadback<uint>.Dispose(ref _rvtFeedbackDataReadback);
				
				_rvtFeedbackData.Release();
				_rvtFeedbackData = null;
			}
			if (_rvtIntermediateVirtualToPhysicalGPUData != null)
			{
				_rvtIntermediateVirtualToPhysicalGPUData.Release();
				_rvtIntermediateVirtualToPhysicalGPUData = null;
			}
			if (_rvtVirtualToPhysicalGPUData != null)
			{
				_rvtVirtualToPhysicalGPUData.Release();
				_rvtVirtualToPhysicalGPUData = null;
			}
			_rvtVirtualToPhysicalCPUData = null;
			if (_rvtVirtualPageNeededFlagsData != null)
			{
				_rvtVirtualPageNeededFlagsData.Release();
				_rvtVirtualPageNeededFlagsData = null;
			}

			for (PhysicalTextureTypes type = PhysicalTextureTypes.Physical1; type < PhysicalTextureTypes.count; ++type)
			{
				GraphicsUploadTexture.Dispose(ref _rvtPhysicalTextures[(int)type]);
			}

			// The compressor and its native buffer exist only when _compressed was true in the
			// constructor.
			if (_compressed)
			{
				_bcnCompresser?.Release();
				_bcnCompresser = null;
				
				if (NativeUnityResource.GraphicsBuffer.IsValid(in _bcnCompressedBufferNative))
				{
					NativeUnityResource.GraphicsBuffer.Dispose(ref _bcnCompressedBufferNative);
				}
			}

			_physicalPagesFreeList.Dispose();

			_physicalToVirtualPage.Dispose();
			_replaceCandidates.Dispose();
			_virtualPagesNeededNoOrder.Dispose();
			_virtualPagesNeeded.Dispose();
			_virtualToPhysicalChangedPages.Dispose();
			_existingVirtualPagesInfo.Dispose();
			_rvtShiftVirtualPagesToRemove.Dispose();
			_rvtShiftVirtualPagesToAdd.Dispose();
			
			_terrainBigFile = null;

			if (_tilesInBakingArea.IsCreated)
			{
				_tilesInBakingArea.Dispose();
			}
		}
		
		/// <summary>
		/// Runs once per frame: compute the camera delta; once buffers are initialised, gather,
		/// read feedback and bake; clear feedback for the next frame; re-offset if the camera
		/// drifted; then adjust the mip bias. Pages baked here use the old centre and are shifted
		/// with the rest if a re-offset follows.
		/// </summary>
		public unsafe void Update(CommandBuffer cmd, Camera camera)
		{
			// Above 131072 indirection entries, each change is uploaded alone and queued for a
			// regional update. At or below that size, a re-offset uploads the whole array instead.
			// Bakes in UpdateBakings always upload single entries.
			bool useIncrementalUpdates = _rvtVirtualToPhysicalCPUData.Length > 131072;
			
			cmd.BeginSample("Terrain RVT Update");
			
			Vector3 cameraPosition = camera.transform.position;
			// The first call centres the texture on the camera, making the delta zero.
			if (_rvtVirtualTextureWorldCenterPos.x == float.PositiveInfinity)
			{
				_rvtVirtualTextureWorldCenterPos = cameraPosition;
			}
			// The delta lies in the XZ plane, so its Y component holds world Z.
			_virtualDeltaPos.x = cameraPosition.x - _rvtVirtualTextureWorldCenterPos.x;
			_virtualDeltaPos.y = cameraPosition.z - _rvtVirtualTextureWorldCenterPos.z;

			if (!_gpuBufferNeedInitialisation)
			{
				//Bake Feedback data to Readback buffers
				cmd.BeginSample("Build feedback data");
				
				// The gather kernel is dispatched over the word count of the needed-page bit field
				// and writes into the feedback buffer.
				cmd.SetComputeIntParam(_rvtFeedbackGatherKernel.ComputeShader, Uniforms.RvtVirtualPageNeededFlagsDWordCountProperty, _rvtVirtualPageNeededFlagsData.count);
				cmd.SetComputeIntParam(_rvtFeedbackGatherKernel.ComputeShader, Uniforms.RvtFeedbackDataCountProperty, _rvtFeedbackData.count);

				_rvtFeedbackGatherKernel.SetComputeBufferParam(cmd, Uniforms.RvtVirtualPageNeededFlagsDataProperty, _rvtVirtualPageNeededFlagsData);
				_rvtFeedbackGatherKernel.SetComputeBufferParam(cmd, Uniforms.RvtFeedbackDataProperty, _rvtFeedbackData);

				_rvtFeedbackGatherKernel.CeilDispatch(cmd, _rvtVirtualPageNeededFlagsData.count);

				cmd.EndSample("Build feedback data");

				//Stock readbackbuffers Feedback data
				cmd.BeginSample("Copy feedback data to readback");

				//the count is the first element of the buffer
				GraphicsReadback<uint>.CopyToReadback(ref _rvtFeedbackDataReadback, in _rvtFeedbackDataNative, cmd, ResourceStageFlags.UnorderedAccess);

				//Read back
				GetFeedbackData(GraphicsReadback<uint>.BeginRead(in _rvtFeedbackDataReadback));
				GraphicsReadback<uint>.EndRead(in _rvtFeedbackDataReadback);
				cmd.EndSample("Copy feedback data to readback");
				
				//update current pages or create some/remove some and update indirection table and texture
				UpdateBakings(cmd);
			}

			GraphicsModuleDebugger<TerrainDebugger>.IsEnabled();

			//Reinitialize buffers (useful after RVT resizes)
			if (ComputeKernel.IsValid(in _rvtFeedbackInitVirtualPageNeededFlagsKernel) && ComputeKernel.IsValid(in _rvtFeedbackInitFeedbackDataKernel))
			{
				// Clears both feedback buffers after they were read, so requests from the next
				// frame's rendering start fresh. The step is skipped if either clear kernel is
				// missing.
				cmd.BeginSample("Clear buffers");
			
				cmd.SetComputeIntParam(_rvtFeedbackInitVirtualPageNeededFlagsKernel.ComputeShader, Uniforms.RvtVirtualPageNeededFlagsDWordCountProperty, _rvtVirtualPageNeededFlagsData.count);
				_rvtFeedbackInitVirtualPageNeededFlagsKernel.SetComputeBufferParam(cmd, Uniforms.RvtVirtualPageNeededFlagsDataProperty, _rvtVirtualPageNeededFlagsData);
				_rvtFeedbackInitVirtualPageNeededFlagsKernel.CeilDispatch(cmd, _rvtVirtualPageNeededFlagsData.count);
				
				cmd.SetComputeIntParam(_rvtFeedbackInitVirtualPageNeededFlagsKernel.ComputeShader, Uniforms.RvtFeedbackDataCountProperty, _rvtFeedbackData.count);
				_rvtFeedbackInitFeedbackDataKernel.SetComputeBufferParam(cmd, Uniforms.RvtFeedbackDataProperty, _rvtFeedbackData);
				_rvtFeedbackInitFeedbackDataKernel.CeilDispatch(cmd, _rvtFeedbackData.count);

				// From the next Update on, feedback is read and pages are baked.
				_gpuBufferNeedInitialisation = false;
				
				cmd.EndSample("Clear buffers");
			}
			
			//update RVT texture if needed
			//To minimize needed data upload to shader, we don't reposition RVT texture for any small
			//movement.
			//We need to recompute RVT position and regather the state of each tile etc...
			if (Mathf.Abs(_virtualDeltaPos.x) > _virtualSideSizeMarginForReoffsettingInMeter || Mathf.Abs(_virtualDeltaPos.y) > _virtualSideSizeMarginForReoffsettingInMeter)
			{
				//virtual texture need to be reoffset
				float texelDensitySizeInMeters = (PAGE_SIDE_SIZE_IN_TEXELS / (float)_texelCountPerMeter);    //256 page of texel splatmap size in meter

				// Example with 64 m pages and the camera 150 m east and 10 m north of the centre:
				// X rounds to 2 pages and Z rounds to 0.
				int virtualDisplacementNeeded_XInPage = Mathf.RoundToInt(_virtualDeltaPos.x / texelDensitySizeInMeters);
				int virtualDisplacementNeeded_ZInPage = Mathf.RoundToInt(_virtualDeltaPos.y / texelDensitySizeInMeters);

				//Limit RVT position changes in maximum
				int virtualOffsetChanging_XInPage = (int)Mathf.Sign(virtualDisplacementNeeded_XInPage) * Mathf.ClosestPowerOfTwo(Mathf.Abs(virtualDisplacementNeeded_XInPage));
				// Each offset snaps to a power of two while keeping its sign; for example 5 pages
				// becomes 4 and 7 becomes 8.
				int virtualOffsetChanging_ZInPage = (int)Mathf.Sign(virtualDisplacementNeeded_ZInPage) * Mathf.ClosestPowerOfTwo(Mathf.Abs(virtualDisplacementNeeded_ZInPage));
				// An offset that falls below the margin after snapping is dropped; in the example
				// Z becomes 0 and X stays at 2 pages, which is 128 m.
				virtualOffsetChanging_XInPage = Mathf.Abs(virtualOffsetChanging_XInPage * texelDensitySizeInMeters) >= _virtualSideSizeMarginForReoffsettingInMeter ? virtualOffsetChanging_XInPage : 0;
				virtualOffsetChanging_ZInPage = Mathf.Abs(virtualOffsetChanging_ZInPage * texelDensitySizeInMeters) >= _virtualSideSizeMarginForReoffsettingInMeter ? virtualOffsetChanging_ZInPage : 0;

				//find valid mip range
				int combinedOffsetInPages = Mathf.Abs(virtualOffsetChanging_XInPage) | Mathf.Abs(virtualOffsetChanging_ZInPage);
				// Uses the lowest set bit of both offsets: 2 | 0 = 2, 2 & -2 = 2, and log2 gives
				// mipMove 1. Pages at mips 0 and 1 move by whole pages (2 and 1); coarser mips
				// would need a fraction of a page and are released.
				int mipMove = Mathf.RoundToInt(Mathf.Log(combinedOffsetInPages & -combinedOffsetInPages, 2));
				
				//check the valid pages
				foreach (KVPair<uint, VirtualPageInfo> virtualKeyValue in _existingVirtualPagesInfo)
				{
					// A key holds the mip in its top four bits and, in the low 28 bits, the
					// row-major page index within that mip.
					uint mip = virtualKeyValue.Key >> 28;
					
					bool established = false;

					if (mip <= mipMove)
					{
						uint page = virtualKeyValue.Key & 0xfffffff;
						uint pageCount = Math.Max(RvtVirtualSideSizeInPages >> (int)mip, 1);
						int pageX = (int)(page % pageCount);
						int pageY = (int)(page / pageCount);

						// Content moves opposite to the centre: when the centre moves +2 pages in
						// X, mip-0 page x=5 becomes x=3 and mip-1 page x=5 becomes x=4.
						int targetPageX = pageX - virtualOffsetChanging_XInPage / (1 << (int)mip);
						int targetPageY = pageY - virtualOffsetChanging_ZInPage / (1 << (int)mip);
						
						// Pages shifted off the grid at their mip are not kept.
						if (targetPageX >= 0 && targetPageX < (int)pageCount && targetPageY >= 0 && targetPageY < (int)pageCount)
						{
							//we clear the mip offset part and we inject the mip
							_rvtShiftVirtualPagesToAdd.Add((mip << 28) | ((uint)targetPageX + (uint)targetPageY * pageCount), virtualKeyValue.Value);
							established = true;
						}
					}
					
					//we remove anyway and if we haven't establish it again, then we release the page
					_rvtShiftVirtualPagesToRemove.Add(virtualKeyValue.Key);
					// Every old key is queued for removal. Pages that did not move go back to the
					// free list; moved pages keep their physical page and its baked content.
					if (!established)
					{
						_physicalPagesFreeList.Add(virtualKeyValue.Value._physicalPageIndex);
					}
				}
				
				//avoid to remove and then add it again
				foreach (var addedPair in _rvtShiftVirtualPagesToAdd)
				{
					// A key that is both vacated and refilled then gets one write and one change
					// mark instead of two.
					_rvtShiftVirtualPagesToRemove.Remove(addedPair.Key);
				}
				
				//remove pages
				foreach (uint key in _rvtShiftVirtualPagesToRemove)
				{
					//WARNING AbsoluteIndex must be computed with RvtVirtualSideSizeInPages and not the mip PageCount!
					int arrayIndex = TerrainHelpers.GetAbsoluteIndex((int)key & 0xfffffff, (int)(key >> 28), (int)_rvtVirtualSideSizeInPages);
					_rvtVirtualToPhysicalCPUData[arrayIndex] = INVALID_VIRTUAL_PAGE;
					if (useIncrementalUpdates)
					{
						cmd.SetBufferData(_rvtIntermediateVirtualToPhysicalGPUData, _rvtVirtualToPhysicalCPUData, arrayIndex, arrayIndex, 1);
						// Each mark counts against the 64-key queue; exceeding it forces a full
						// update.
						MarkVirtualToPhysicalChanged(key);
					}
					_existingVirtualPagesInfo.Remove(key);
				}
				
				//add pages
				foreach (var valueKeyPair in _rvtShiftVirtualPagesToAdd)
				{
					//WARNING AbsoluteIndex must be computed with RvtVirtualSideSizeInPages and not the mip PageCount!
					int arrayIndex = TerrainHelpers.GetAbsoluteIndex((int)valueKeyPair.Key & 0xfffffff, (int)(valueKeyPair.Key >> 28), (int)_rvtVirtualSideSizeInPages);
					_rvtVirtualToPhysicalCPUData[arrayIndex] = valueKeyPair.Value._physicalPageIndex;
					
					if (useIncrementalUpdates)
					{
						cmd.SetBufferData(_rvtIntermediateVirtualToPhysicalGPUData, _rvtVirtualToPhysicalCPUData, arrayIndex, arrayIndex, 1);
						MarkVirtualToPhysicalChanged(valueKeyPair.Key);
					}

					// Keys kept out of the removal set are still in the map, so they are
					// overwritten in place.
					if (_existingVirtualPagesInfo.ContainsKey(valueKeyPair.Key))
					{
						_existingVirtualPagesInfo[valueKeyPair.Key] = valueKeyPair.Value;
					}
					else
					{
						_existingVirtualPagesInfo.Add(valueKeyPair.Key, valueKeyPair.Value);
					}
				}
				
				//rebuild pages association
				RebuildPhysicalToVirtualPage();
				
				// The centre moves only by whole pages, and the delta recomputed below keeps the
				// remainder: 150 m minus 128 m leaves 22 m. The reverse table was rebuilt just
				// above, because keys changed while physical indices stayed the same.
				_rvtVirtualTextureWorldCenterPos.x += virtualOffsetChanging_XInPage * texelDensitySizeInMeters;
				_rvtVirtualTextureWorldCenterPos.z += virtualOffsetChanging_ZInPage * texelDensitySizeInMeters;
				_virtualDeltaPos.x = cameraPosition.x - _rvtVirtualTextureWorldCenterPos.x;
				_virtualDeltaPos.y = cameraPosition.z - _rvtVirtualTextureWorldCenterPos.z;
				
				//clear moved pages
				_rvtShiftVirtualPagesToAdd.Clear();
				_rvtShiftVirtualPagesToRemove.Clear();
				
				if (!useIncrementalUpdates)
				{
					//upload indirection texture in gpu
					//WARNING previous data is larger (because offset at previous position)
					cmd.SetBufferData(_rvtIntermediateVirtualToPhysicalGPUData, _rvtVirtualToPhysicalCPUData);
					_virtualToPhysicalFullUpdate = true;
				}
			}

			cmd.EndSample("Terrain RVT Update");
			
			// Runs every frame on the count from the last feedback read.
			UpdateDynamicMipBias();
		}

		/// <summary>
		/// Queues a key for a regional update in AsyncUpdate. Once 64 keys are queued, further
		/// changes set the full-update flag instead.
		/// </summary>
		private void MarkVirtualToPhysicalChanged(uint key)
		{
			if (_virtualToPhysicalChangedPages.Length < MaxIncrementalVirtualToPhysicalUpdates)
			{
				_virtualToPhysicalChangedPages.Add(key);
			}
			else
			{
				_virtualToPhysicalFullUpdate = true;
			}
		}

		/// <summary>
		/// Asynchronous part of RVT update. Perform indirection update if needed AFTER all rendering.
		/// </summary>
		/// <param name="cmd"></param>
		public void AsyncUpdate(CommandBuffer cmd)
		{
			cmd.BeginSample("Terrain RVT Async Update");
			
			cmd.BeginSample("Update virtual to physical");
			
			_rvtUpdateVirtualToPhysicalKernel.SetComputeBufferParam(cmd, Uniforms.RvtIntermediateVirtualToPhysicalProperty, _rvtIntermediateVirtualToPhysicalGPUData);
			_rvtUpdateVirtualToPhysicalKernel.SetComputeBufferParam(cmd, Uniforms.RvtRWVirtualToPhysicalProperty, _rvtVirtualToPhysicalGPUData);
			if (_virtualToPhysicalFullUpdate)
			{
				_virtualToPhysicalUpdateOffset[0] = 0;
				_virtualToPhysicalUpdateOffset[1] = 0;
				cmd.SetComputeIntParams(_rvtUpdateVirtualToPhysicalKernel.ComputeShader,
					Uniforms.RvtUpdateOffsetInPagesProperty, _virtualToPhysicalUpdateOffset);
				// A full update dispatches over every mip-0 page of the virtual side.
				_rvtUpdateVirtualToPhysicalKernel.CeilDispatch(cmd, (int)_rvtVirtualSideSizeInPages, (int)_rvtVirtualSideSizeInPages);
			}
			else
			{
				for (int i = 0; i < _virtualToPhysicalChangedPages.Length; i++)
				{
					var virtualPageKey = _virtualToPhysicalChangedPages[i];
					var mip = virtualPageKey >> 28;
					var page = virtualPageKey & 0xfffffff;
					var mipDimension = _rvtVirtualSideSizeInPages >> (int)mip;
					// Covers the mip page's footprint in mip-0 pages. With a 16-page side, mip-2
					// page index 5 is (1,1) in a 4-wide grid, giving offset (4,4) and a 4 by 4
					// dispatch.
					_virtualToPhysicalUpdateOffset[0] = (int)(page % mipDimension) << (int)mip;
					_virtualToPhysicalUpdateOffset[1] = (int)(page / mipDimension) << (int)mip;
					cmd.SetComputeIntParams(_rvtUpdateVirtualToPhysicalKernel.ComputeShader,
						Uniforms.RvtUpdateOffsetInPagesProperty, _virtualToPhysicalUpdateOffset);
					_rvtUpdateVirtualToPhysicalKernel.CeilDispatch(cmd, 1 << (int)mip, 1 << (int)mip);
				}
			}

			// Cleared after dispatch so each queued change is applied once.
			_virtualToPhysicalChangedPages.Clear();
			_virtualToPhysicalFullUpdate = false;
			
			cmd.EndSample("Update virtual to physical");
			
			cmd.EndSample("Terrain RVT Async Update");
		}

		public void ForceRebuildVirtualPages()
		{
			foreach (var pageInfo in _existingVirtualPagesInfo)
			{
				pageInfo.Value._haveToRebake = true;
			}
		}
		
		/// <summary>
		/// Assigns a copy of the list struct that shares this object's storage. Its contents are
		/// replaced at the next feedback read, and Release frees the storage.
		/// </summary>
		public void GetVirtualPagesNeeded(ref UnsafeList<uint> virtualPagesNeeded)
		{
			virtualPagesNeeded = _virtualPagesNeeded;
		}
		
		/// <summary>
		/// Uses hysteresis. With 1024 pool pages, more than 614 requests switches to Decreasing,
		/// which raises the bias by 0.5 per second up to 2 until requests fall below 409. Fewer
		/// than 307 switches to Upgrading, which lowers the bias toward -1 until requests exceed
		/// 512. At 60 fps a step is about 0.0083, so going from 0 to 2 takes 4 seconds.
		/// </summary>
		private void UpdateDynamicMipBias()
		{
			if (_precisionEvolvingState == PrecisionEvolvingState.Optimal)
			{
				if (_gpuRequestedVTPagesCount > _requiredPageCountToStartLoweringPrecision)
				{
					_precisionEvolvingState = PrecisionEvolvingState.Decreasing;
				}
				else if (_gpuRequestedVTPagesCount < _requiredPageCountToStartIncreasingPrecision)
				{
					_precisionEvolvingState = PrecisionEvolvingState.Upgrading;
					// The frame that enters Upgrading leaves the bias unchanged.
					return;
				}
			}

			switch (_precisionEvolvingState)
			{
				case PrecisionEvolvingState.Decreasing:
					_currentMipBias += MIP_BIAS_CHANGE_SPEED * Time.deltaTime;
					_currentMipBias = Mathf.Min(MIP_BIAS_HIGH_LIMIT, _currentMipBias);
					if (_gpuRequestedVTPagesCount < _requiredPageCountToStopLoweringPrecision)
					{
						_precisionEvolvingState = PrecisionEvolvingState.Optimal;
					}
					break;
				case PrecisionEvolvingState.Upgrading:
					_currentMipBias -= MIP_BIAS_CHANGE_SPEED * Time.deltaTime;
					_currentMipBias = Mathf.Max(MIP_BIAS_LOW_LIMIT, _currentMipBias);
					if (_gpuRequestedVTPagesCount > _requiredPageCountToStopIncreasingPrecision)
					{
						_precisionEvolvingState = PrecisionEvolvingState.Optimal;
					}
					break;
			}
		}

		/// <summary>
		/// Takes a pointer to the readback data: element 0 is the requested count, followed by the
		/// keys. A null pointer empties the needed lists, so nothing is baked that frame.
		/// </summary>
		private unsafe void GetFeedbackData(uint* result)
		{
			if (result == null)
			{
				_virtualPagesNeededNoOrder.Clear();
				_virtualPagesNeeded.Clear();
				return;
			}

			// Copies one plus the pool page count of uints to the stack before parsing; with 1024
			// pool pages that is 4100 bytes.
			uint* data = stackalloc uint[(int)(1u + _rvtPhysicalPagesCount)];
			
			UnsafeUtility.MemCpy(data, result, sizeof(uint) * (1u + _rvtPhysicalPagesCount));
			
			// The raw count is kept for the mip bias before clamping, so it can exceed the pool
			// size.
			_gpuRequestedVTPagesCount = *data;
			
			//prevent access overflow
			if (*data > _rvtPhysicalPagesCount)
			{
				*data = _rvtPhysicalPagesCount;
			}

			_virtualPagesNeededNoOrder.Clear();

			// Starts at 1 because element 0 is the count.
			for (int index = 1; index <= *data; index++)
			{
				//no duplicated
				if (_virtualPagesNeededNoOrder.Add(data[index]))
				{
					//needed texture will be mipmapped to be used in case of missing children
					uint mip = data[index] >> 28;
					// Example with a 16-page side: mip-0 key 53 is page (5,3). Its parents are mip
					// 1 (2,1) at index 10, mip 2 (1,0) at index 1, then (0,0) at mips 3 and 4.
					uint page = data[index] & 0xfffffff;
					uint pageCount = Math.Max(RvtVirtualSideSizeInPages >> (int)mip, 1);
					int pageX = (int)(page % pageCount);
					int pageY = (int)(page / pageCount);

					// Climbs to the 1 by 1 mip and stops at the first parent already in the set,
					// since that parent's own ancestors were added with it.
					for (; pageCount > 1;)
					{
						mip++;

						pageX >>= 1;
						pageY >>= 1;
						pageCount >>= 1;

						if (!_virtualPagesNeededNoOrder.Add((mip << 28) | ((uint)pageX + (uint)pageY * pageCount)))
						{
							break;
						}
					}
				}
			}

			_virtualPagesNeeded.Clear();
			foreach (uint key in _virtualPagesNeededNoOrder)
			{
				uint value = key;	//avoid foreach rvalue...
				_virtualPagesNeeded.Add(value);
			}
			
			// Sorted ascending, and the mip in the top bits places finer-mip keys before coarser
			// ones. UpdateBakings walks from the end, so coarse parents are baked within the
			// budget before their children.
			_virtualPagesNeeded.Sort();
		}

		/// <summary>
		/// Walks the needed pages from coarsest to finest. Pages already baked only get their
		/// request frame refreshed; the others are baked while the per-frame budget lasts. Each
		/// bake picks a physical page, renders splatmap and decal layers for the page's world area,
		/// blends and packs them into two page render textures, and copies them (BC7-compressed if
		/// enabled) into the pool. It then updates the map, the reverse table and the indirection
		/// entry.
		/// </summary>
		private void UpdateBakings(CommandBuffer cmd)
		{
			cmd.BeginSample("UpdateBakings");

			// Layer targets from BakingCommon and the two pack outputs are allocated once per call
			// and released at the end.
			BakingCommon.CreateRT(cmd, (int)PAGE_SIDE_SIZE_IN_TEXELS, true, true, true, true);
			
			CreateRT(cmd, (int)PAGE_SIDE_SIZE_IN_TEXELS, true);

			//Get each virtual texture tile where to draw
			Vector3 bottomLeftCornerWorldPos = _rvtVirtualTextureWorldCenterPos;
			// Example: 4096 texels at 4 texels per meter spans 1024 m, so the corner lies 512 m
			// below the centre in both X and Z.
			float virtualSideSizeInMeters = RvtVirtualSideSizeInMeters;
			float scaleFactor = virtualSideSizeInMeters / 2f;
			bottomLeftCornerWorldPos.x -= scaleFactor;
			bottomLeftCornerWorldPos.z -= scaleFactor;

			uint bakedPageCount = 0;
			uint maxPageBakingPerFrame = DEFAULT_MAX_PAGE_BAKING_PER_FRAME;

			TerrainQuality terrainQuality = TerrainGlobals.Instance.TerrainQuality;
			if (terrainQuality != null)
			{
				maxPageBakingPerFrame = terrainQuality.RvtMaxPageBakingPerFrame;
			}

			// Frame stamp that orders pages for recycling.
			int currentFrame = Time.renderedFrameCount;
			
			// Replacement candidates are built lazily, at most once per call, the first time the
			// free list is empty.
			bool firstReplacingCandidates = false;
			int candidateIndex = 0;

			//the first is the least mip level (pages at borders)
			for (int i = _virtualPagesNeeded.Length - 1; i >= 0; i--)
			{
				var virtualPage = _virtualPagesNeeded[i];

				//if already established, we dont need to rebuild it, right?
				if (_existingVirtualPagesInfo.TryGetValue(virtualPage, out VirtualPageInfo virtualPageInfo) && !virtualPageInfo._haveToRebake)
				{
					// Refreshing an already-baked page does not use the bake budget.
					virtualPageInfo._lastRequestedFrame = currentFrame;
					_existingVirtualPagesInfo[virtualPage] = virtualPageInfo;
				}
				//we cannot add more bakings... but we should continue to update the frame request...
				else if (bakedPageCount < maxPageBakingPerFrame) //rebake only if the virtual page hasnt been established
				{
					uint mip = virtualPage >> 28;
					uint page = virtualPage & 0xfffffff;
					uint pageCount = Math.Max(RvtVirtualSideSizeInPages >> (int)mip, 1);
					uint pageX = page % pageCount;
					uint pageY = page / pageCount;
					// The page side in meters grows with the mip: at 4 texels per meter a mip-0
					// page is 64 m and a mip-2 page is 256 m.
					float textureWorldCenterPageMipDimensionInMeters = PAGE_SIDE_SIZE_IN_TEXELS / (float)_texelCountPerMeter * (1 << (int)mip);
					Rect rvtBakingArea = new Rect(new Vector2(pageX * textureWorldCenterPageMipDimensionInMeters + bottomLeftCornerWorldPos.x, pageY * textureWorldCenterPageMipDimensionInMeters + bottomLeftCornerWorldPos.z), new Vector2(textureWorldCenterPageMipDimensionInMeters, textureWorldCenterPageMipDimensionInMeters));
	
					//add borders to region to bake layers
					float borderFactor = 1 + PAGE_BORDER_SIZE * 2 / (float)PAGE_SIDE_SIZE_IN_TEXELS;
					// The border equals one texel of this mip on each side. For a 128 m page, the
					// factor 1 + 2/256 gives (129 - 128) / 2 = 0.5 m, and 128 m over 256 texels is
					// also 0.5 m per texel.
					float borderSizeInMeters = (textureWorldCenterPageMipDimensionInMeters * borderFactor - textureWorldCenterPageMipDimensionInMeters) / 2f;
					rvtBakingArea.xMin -= borderSizeInMeters;
					rvtBakingArea.xMax += borderSizeInMeters;
					rvtBakingArea.yMin -= borderSizeInMeters;
					rvtBakingArea.yMax += borderSizeInMeters;
	
					//Get tiles list to bake on their textures
					Rect tilesInBakingArea = rvtBakingArea;
					// The tile lookup widens the area by a further 20 m beyond the border.
					Vector2 margin = new Vector2(TILE_BAKING_MARGIN_IN_METER, TILE_BAKING_MARGIN_IN_METER);
					tilesInBakingArea.min -= margin;
					tilesInBakingArea.max += margin;
					RetrieveTilesInArea(tilesInBakingArea, ref _tilesInBakingArea);
	
					//Do not render any RVT if there's no terrain in the RVT page (sea)... or if there's something to load before doing what we want
					bool hasToBeLoaded = false;
					// A page is skipped, without using budget, while any overlapping tile that has
					// GPU data is not fully loaded. Tiles without a loader or without data do not
					// block it. It is tried again on a later frame while it is still requested.
					foreach (int index in _tilesInBakingArea)
					{
						var loader = _terrainBigFile.NodesLinearDirectAccess[index]?.GpuDataLoader;
						if (loader != null && loader.HasData)
						{
							if (loader.LoadState != IBigFileTreeNodeDataLoader.DataLoadState.DataLoaded)
							{
								hasToBeLoaded = true;
								break;
							}
						}
					}

					if (!hasToBeLoaded)
					{
						uint physicalPageIndex = 0;

						// For a page not yet in the map, TryGetValue left virtualPageInfo at its
						// default, so _haveToRebake is false and a new physical page is taken.
						if (virtualPageInfo._haveToRebake)
						{
							//reuse same virtual page
							physicalPageIndex = virtualPageInfo._physicalPageIndex;
						}
						else if (_physicalPagesFreeList.Length > 0)
						{
							//bake on empty part of the physical texture
							physicalPageIndex = _physicalPagesFreeList[^1];
							// Pops from the end; InitPagesData ordered the list for this.
							_physicalPagesFreeList.RemoveAt(_physicalPagesFreeList.Length - 1);
						}
						else
						{
							//try to replace by an old virtual page
							if (!firstReplacingCandidates)
							{
								// The budget left this frame bounds how many candidates are kept;
								// for example, a budget of 4 with one page already baked keeps 3.
								BuildReplaceCandidates((int)(maxPageBakingPerFrame - bakedPageCount));
								firstReplacingCandidates = true;
							}
							if (!TryPopReplaceCandidate(ref candidateIndex, out physicalPageIndex))
							{
								// Falls back to the single oldest page when every candidate was
								// used or has gone stale.
								physicalPageIndex = FindLeastUsedPhysicalPage();
							}
						}

						//bake splatmap to physical area corresponding to wanted virtual page mip
						_splatMapBaker.BakeSplatMapRuntime(cmd, _terrainBigFile, (int)PAGE_SIDE_SIZE_IN_TEXELS, rvtBakingArea, mip + _deltaMipToMatchRVTTexelDensityForDetails /*margin*/);

						//Bake decals
						bool decalsNeeded = _decalsBaker.BakeDecalsRuntime(cmd, _terrainBigFile, (int)PAGE_SIDE_SIZE_IN_TEXELS, rvtBakingArea, ref _tilesInBakingArea);
						
						// The keyword follows decalsNeeded for each page, since every bake uses
						// the same compute shader.
						cmd.BeginSample("Decals height blend");
						cmd.SetKeyword(_rvtComputeShader, _doHeightBlendKeyword, decalsNeeded);
						//compute height blending for each layers and pack data
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, Uniforms.RvtPhysicalRT1Property, Uniforms.RvtPhysicalRT1Property);
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, Uniforms.RvtPhysicalRT2Property, Uniforms.RvtPhysicalRT2Property);
						//input1
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainAlbedoRTProperty, BakingCommon.Uniforms.TerrainAlbedoRTProperty);
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainNormalRTProperty, BakingCommon.Uniforms.TerrainNormalRTProperty);
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainMRAORTProperty, BakingCommon.Uniforms.TerrainMRAORTProperty);
						_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainHeightRTProperty, BakingCommon.Uniforms.TerrainHeightRTProperty);
						//input2
						if (decalsNeeded) //decals are considered to need to be baked only when there is valid ones
						{
							_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty, BakingCommon.Uniforms.TerrainDecalsAlbedoRTProperty);
							_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainDecalsNormalRTProperty, BakingCommon.Uniforms.TerrainDecalsNormalRTProperty);
							_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainDecalsMRAORTProperty, BakingCommon.Uniforms.TerrainDecalsMRAORTProperty);
							_rvtHeightBlendDecalsToTerrainAndPack.SetComputeTextureParam(cmd, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty, BakingCommon.Uniforms.TerrainDecalsHeightRTProperty);
						}
						//dispatch
						_rvtHeightBlendDecalsToTerrainAndPack.CeilDispatch(cmd, (int)PAGE_SIDE_SIZE_IN_TEXELS, (int)PAGE_SIDE_SIZE_IN_TEXELS);
						cmd.EndSample("Decals height blend");
						
						//Copy splatmap results to wanted physical page
						Vector2Int physicalCoordinates = GetPhysicalPageStartCoordinateInTexture(physicalPageIndex);

						if (_compressed)
						{
							// Matches the compressed buffer capacity set in the constructor.
							uint compressedBufferLineStride = 4096;

							//Compress splatmap data and copy it to physical texture
							_bcnCompresser.GPUCompressCore(cmd, Uniforms.RvtPhysicalRT1Property, BCnCompresser.CompressionFormat.BC7, compressedBufferLineStride, 1, (int)PAGE_SIDE_SIZE_IN_TEXELS);
							// Each texture is compressed and copied before the next compress call
							// reuses the compressor's output buffer.
							CopyBCnBufferToPhysical(cmd, PhysicalTextureTypes.Physical1, physicalCoordinates.x, physicalCoordinates.y);
							
							_bcnCompresser.GPUCompressCore(cmd, Uniforms.RvtPhysicalRT2Property, BCnCompresser.CompressionFormat.BC7, compressedBufferLineStride, 1, (int)PAGE_SIDE_SIZE_IN_TEXELS);
							CopyBCnBufferToPhysical(cmd, PhysicalTextureTypes.Physical2, physicalCoordinates.x, physicalCoordinates.y);
						}
						else
						{
							//No need of compression so we copy from RT directly to physical texture
							cmd.CopyTexture(Uniforms.RvtPhysicalRT1Property, 0, 0, 0, 0, (int)PAGE_SIDE_SIZE_IN_TEXELS, (int)PAGE_SIDE_SIZE_IN_TEXELS, GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[(int)PhysicalTextureTypes.Physical1]), 0, 0, physicalCoordinates.x, physicalCoordinates.y);
							cmd.CopyTexture(Uniforms.RvtPhysicalRT2Property, 0, 0, 0, 0, (int)PAGE_SIDE_SIZE_IN_TEXELS, (int)PAGE_SIDE_SIZE_IN_TEXELS, GraphicsUploadTexture.GetUnityTexture(in _rvtPhysicalTextures[(int)PhysicalTextureTypes.Physical2]), 0, 0, physicalCoordinates.x, physicalCoordinates.y);
						}

						//remove any old page associated
						uint virtualPageKeyToRemove = _physicalToVirtualPage[(int)physicalPageIndex];
						// The chosen physical page may still map a recycled virtual page, or this
						// same page when rebaking. Clearing that map entry first keeps the Add
						// below from meeting an existing key.
						if (virtualPageKeyToRemove != INVALID_VIRTUAL_PAGE)
						{
							// The old info must still point at this physical page before its
							// indirection entry is cleared.
							if (_existingVirtualPagesInfo.TryGetValue(virtualPageKeyToRemove, out VirtualPageInfo oldVirtualPageInfo) && oldVirtualPageInfo._physicalPageIndex == physicalPageIndex)
							{
								//was deallocated just before to make some room, find it back and remove it
								int arrayIndex = TerrainHelpers.GetAbsoluteIndex((int)virtualPageKeyToRemove & 0xfffffff, (int)(virtualPageKeyToRemove >> 28), (int)_rvtVirtualSideSizeInPages);
						
								_rvtVirtualToPhysicalCPUData[arrayIndex] = INVALID_VIRTUAL_PAGE;
								cmd.SetBufferData(_rvtIntermediateVirtualToPhysicalGPUData, _rvtVirtualToPhysicalCPUData, arrayIndex, arrayIndex, 1);
								
								MarkVirtualToPhysicalChanged(virtualPageKeyToRemove);
								
								_existingVirtualPagesInfo.Remove(virtualPageKeyToRemove);
							}
						}
						
						//update indirection system
						
						//Add in _existingVirtualPagesInfo
						_existingVirtualPagesInfo.Add(virtualPage, new VirtualPageInfo { _physicalPageIndex = physicalPageIndex, _lastRequestedFrame = currentFrame, _haveToRebake = false });

						_physicalToVirtualPage[(int)physicalPageIndex] = virtualPage;

						//WARNING AbsoluteIndex must be computed with RvtVirtualSideSizeInPages and not the mip PageCount!
						int index = TerrainHelpers.GetAbsoluteIndex((int)pageX, (int)pageY, (int)mip, _rvtVirtualSideSizeInPages);
				
						// The entry is uploaded alone to the intermediate buffer and queued;
						// AsyncUpdate copies it into the shader buffer.
						_rvtVirtualToPhysicalCPUData[index] = physicalPageIndex;
						cmd.SetBufferData(_rvtIntermediateVirtualToPhysicalGPUData, _rvtVirtualToPhysicalCPUData, index, index, 1);
						MarkVirtualToPhysicalChanged(virtualPage);

						// Only completed bakes count against the budget.
						bakedPageCount++;
					}
				}
			}

			// Temporaries are released in reverse order of allocation.
			ReleaseRT(cmd);
			BakingCommon.ReleaseRT(cmd);

			cmd.EndSample("UpdateBakings");
		}

		/// <summary>
		/// Per baked virtual page: its physical page, the frame it was last requested (which orders
		/// recycling), and whether it must be baked again in place.
		/// </summary>
		private struct VirtualPageInfo
		{
			public uint _physicalPageIndex;
			public int _lastRequestedFrame;
			public bool _haveToRebake; //Rebuild virtual page if terrain shape is changed
		}
		
		/// <summary>
		/// Snapshot of a page's key and request frame, letting TryPopReplaceCandidate detect pages
		/// removed or requested again since the snapshot.
		/// </summary>
		private struct ReplaceCandidate
		{
			public uint _virtualPage;
			public int _lastRequestedFrame;
		}

		/// <summary>
		/// The older request goes first; on a tie, the lower mip number, meaning the finer page,
		/// goes first.
		/// </summary>
		private static bool IsReplacedBefore(in ReplaceCandidate candidate, in ReplaceCandidate other)
		{
			//oldest frame request, then from the least important mip level
			if (candidate._lastRequestedFrame != other._lastRequestedFrame)
			{
				return candidate._lastRequestedFrame < other._lastRequestedFrame;
			}
			return (candidate._virtualPage >> 28) < (other._virtualPage >> 28);
		}

		/// <summary>
		/// Keeps the best maxCount pages in order by insertion. Example with maxCount 2 and [A at
		/// frame 10, B at frame 20]: C at frame 15 lands at index 1; the list is full, so B is
		/// overwritten, giving [A, C].
		/// </summary>
		private void BuildReplaceCandidates(int maxCount)
		{
			_replaceCandidates.Clear();

			//no alloc...
			foreach (var pageInfo in _existingVirtualPagesInfo)
			{
				ReplaceCandidate candidate = new ReplaceCandidate
				{
					_virtualPage = pageInfo.Key,
					_lastRequestedFrame = pageInfo.Value._lastRequestedFrame
				};

				int index  = _replaceCandidates.Length;
				while (index > 0 && IsReplacedBefore(candidate, _replaceCandidates[index - 1]))
				{
					--index;
				}

				// A candidate that would land past the kept range is dropped.
				if (index >= maxCount)
				{
					continue;
				}

				// Growing by one leaves a duplicate of the last entry, which the shift loop then
				// overwrites.
				if (_replaceCandidates.Length < maxCount)
				{
					_replaceCandidates.Add(candidate);
				}

				for (int shiftIndex = _replaceCandidates.Length - 1; shiftIndex > index; --shiftIndex)
				{
					_replaceCandidates[shiftIndex] = _replaceCandidates[shiftIndex - 1];
				}

				_replaceCandidates[index] = candidate;
			}
		}

		/// <summary>
		/// candidateIndex persists across calls within one UpdateBakings pass, so each candidate is
		/// handed out once. A candidate is skipped if its key is gone or its request frame changed,
		/// for example because it was requested again this frame.
		/// </summary>
		private bool TryPopReplaceCandidate(ref int candidateIndex, out uint physicalPageIndex)
		{
			while (candidateIndex < _replaceCandidates.Length)
			{
				ReplaceCandidate candidate = _replaceCandidates[candidateIndex++];
				if (_existingVirtualPagesInfo.TryGetValue(candidate._virtualPage, out VirtualPageInfo info) &&
					info._lastRequestedFrame == candidate._lastRequestedFrame)
				{
					physicalPageIndex = info._physicalPageIndex;
					return true;
				}
			}

			physicalPageIndex = 0;
			return false;
		}

		/// <summary>
		/// Scans linearly for the oldest request, with ties going to the lower mip; returns 0 when
		/// the map is empty.
		/// </summary>
		private uint FindLeastUsedPhysicalPage()
		{
			uint outUsedPageIndex = 0u;
			int minLastRequestedFrame = Int32.MaxValue;
			// Holds the mip of the current best; starting at uint.MaxValue lets any mip win the
			// first tie.
			uint biggestMipValueUsed = INVALID_VIRTUAL_PAGE;
			
			foreach (var virtualKeyValue in _existingVirtualPagesInfo)
			{
				bool establishNewMipValue = false;
				uint currentMipValue = virtualKeyValue.Key >> 28;
				if (virtualKeyValue.Value._lastRequestedFrame < minLastRequestedFrame)
				{
					establishNewMipValue = true;
				}
				else if (virtualKeyValue.Value._lastRequestedFrame == minLastRequestedFrame && currentMipValue < biggestMipValueUsed)
				{
					establishNewMipValue = true;
				}

				if (establishNewMipValue)
				{
					outUsedPageIndex = virtualKeyValue.Value._physicalPageIndex;
					minLastRequestedFrame = virtualKeyValue.Value._lastRequestedFrame;
					biggestMipValueUsed = currentMipValue;
				}
			}

			return outUsedPageIndex;
		}

		/// <summary>
		/// Pages are row-major in the pool: with 32 pages per side, index 70 starts at texel (6 ×
		/// 256, 2 × 256) = (1536, 512).
		/// </summary>
		private Vector2Int GetPhysicalPageStartCoordinateInTexture(uint physicalPageIndex)
		{
			return new Vector2Int(
				(int)(physicalPageIndex % _rvtPhysicalSidePageCount) * (int)PAGE_SIDE_SIZE_IN_TEXELS,
				(int)(physicalPageIndex / _rvtPhysicalSidePageCount) * (int)PAGE_SIDE_SIZE_IN_TEXELS);
		}

		/// <summary>
		/// Lists the tiles overlapping the area as indices into NodesLinearDirectAccess, using
		/// QuadTreeLOD0SideSize as the row stride. Example with 64 m tiles and a relative x range
		/// of 100 m to 230 m: floor gives 1 and ceil gives 4, so tiles 1 to 3. Ranges are clamped
		/// to the terrain grid, and an area lying wholly before the origin yields none.
		/// </summary>
		private void RetrieveTilesInArea(Rect area, ref UnsafeList<int> result)
		{
			result.Clear();

			//area relative to terrain origin
			Rect terrainArea = new Rect(area.position - _terrainBigFile.TerrainWorldOffset, area.size);

			int minTileX = Math.Clamp(Mathf.FloorToInt(terrainArea.xMin / _terrainBigFile.TileSizeInMeters), 0, _terrainBigFile.TerrainWidthInTiles - 1);
			int maxTileX = Math.Clamp(Mathf.CeilToInt(terrainArea.xMax / _terrainBigFile.TileSizeInMeters), 0, _terrainBigFile.TerrainWidthInTiles);
			for (int tileX = minTileX; tileX < maxTileX; tileX++)
			{
				int minTileY = Math.Clamp(Mathf.FloorToInt(terrainArea.yMin / _terrainBigFile.TileSizeInMeters), 0, _terrainBigFile.TerrainHeightInTiles - 1);
				int maxTileY = Math.Clamp(Mathf.CeilToInt(terrainArea.yMax / _terrainBigFile.TileSizeInMeters), 0, _terrainBigFile.TerrainHeightInTiles);
				for (int tileY = minTileY; tileY < maxTileY; tileY++)
				{
					int tileIndex = tileX + tileY * (int)_terrainBigFile.QuadTreeLOD0SideSize;
					result.Add(tileIndex);
				}
			}
		}

		/// <summary>
		/// Copies the compressed page from the compressor's output buffer into the pool at the
		/// given texel offset. Before the copy, the buffer moves from unordered access to copy
		/// source and the texture from shader resource to copy destination. Both are swapped back
		/// afterwards, so later compression and sampling see their expected states.
		/// </summary>
		private unsafe void CopyBCnBufferToPhysical(CommandBuffer cmd, PhysicalTextureTypes physicalType, int physicalOffsetX, int physicalOffsetY)
		{
			//compressed buffer becomes copy source
			ResourceBarrier bufferBarrier = new ResourceBarrier
			{
				type = ResourceBarrierType.Transition,
				resource = _bcnCompressedBufferNative.native.resource,
				oldState = ResourceStageFlags.UnorderedAccess,
				newState = ResourceStageFlags.CopySource
			};
			NativeGraphicsPlugin.ResourceBarrier(cmd, &bufferBarrier, 1u);

			//physical texture becomes copy destination
			ResourceBarrier textureBarrier = new ResourceBarrier
			{
				type = ResourceBarrierType.Transition,
				resource = _rvtPhysicalTextures[(int)physicalType].native.native.resource,
				oldState = ResourceStageFlags.ShaderResource,
				newState = ResourceStageFlags.CopyDest
			};
			NativeGraphicsPlugin.ResourceBarrier(cmd, &textureBarrier, 1u);

			// The description and native structs are pinned because the plugin takes pointers to
			// them.
			fixed (TextureDescription* description = &_bcnCompressedBufferNativeDesc[(int)physicalType])
			{
				fixed (Drasario.Graphics.NativeGraphics.Buffer* buffer = &_bcnCompressedBufferNative.native)
				{
					fixed (Drasario.Graphics.NativeGraphics.Texture* texture = &_rvtPhysicalTextures[(int)physicalType].native.native)
					{
						NativeGraphicsPlugin.CopyBufferToTexture(cmd, buffer, 0u, description, texture, 0u, 0u, (uint)physicalOffsetX, (uint)physicalOffsetY, 0u);
					}
				}
			}

			//restore previous states
			ResourceStageFlags previousState = bufferBarrier.oldState;
			bufferBarrier.oldState = bufferBarrier.newState;
			bufferBarrier.newState = previousState;
			NativeGraphicsPlugin.ResourceBarrier(cmd, &bufferBarrier, 1u);

			previousState = textureBarrier.oldState;
			textureBarrier.oldState = textureBarrier.newState;
			textureBarrier.newState = previousState;
			NativeGraphicsPlugin.ResourceBarrier(cmd, &textureBarrier, 1u);
		}

		/// <summary>
		/// Creates two page-sized, linear ARGB32 temporaries, with random write when asked, bound
		/// to the IDs the pack kernel writes and the copy reads.
		/// </summary>
		private void CreateRT(CommandBuffer cmd, int sideSize, bool computeShaderWrite)
		{
			RenderTextureDescriptor physical1Descriptor = new RenderTextureDescriptor(sideSize, sideSize, RenderTextureFormat.ARGB32)
			{
				enableRandomWrite = computeShaderWrite,
				sRGB = false
			};
			RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.RvtPhysicalRT1Property, physical1Descriptor, false, FilterMode.Trilinear);

			RenderTextureDescriptor physical2Descriptor = new RenderTextureDescriptor(sideSize, sideSize, RenderTextureFormat.ARGB32)
			{
				enableRandomWrite = computeShaderWrite,
				sRGB = false
			};
			RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.RvtPhysicalRT2Property, physical2Descriptor, false, FilterMode.Trilinear);
		}

		private void ReleaseRT(CommandBuffer cmd)
		{
			RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.RvtPhysicalRT1Property);
			RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.RvtPhysicalRT2Property);
		}

		/// <summary>
		/// Resets every slot and refills it from the map. It relies on each physical page appearing
		/// in at most one map entry; pages not in the map stay at INVALID_VIRTUAL_PAGE.
		/// </summary>
		private void RebuildPhysicalToVirtualPage()
		{
			for (int physicalPageIndex = 0; physicalPageIndex < _physicalToVirtualPage.Length; physicalPageIndex++)
			{
				_physicalToVirtualPage[physicalPageIndex] = INVALID_VIRTUAL_PAGE;
			}

			foreach (var virtualKeyValue in _existingVirtualPagesInfo)
			{
				_physicalToVirtualPage[(int)virtualKeyValue.Value._physicalPageIndex] = virtualKeyValue.Key;
			}
		}

		/// <summary>
		/// Resets to an empty mapping: no pages in the map, every pool page free, and every
		/// indirection entry invalid.
		/// </summary>
		private unsafe void InitPagesData()
		{
			_existingVirtualPagesInfo.Clear();
			RebuildPhysicalToVirtualPage();

			//all physical pages are free, lowest index popped first
			_physicalPagesFreeList.Clear();
			// Filled in descending order.
			for (int physicalPageIndex = (int)_rvtPhysicalPagesCount - 1; physicalPageIndex >= 0; physicalPageIndex--)
			{
				_physicalPagesFreeList.Add((uint)physicalPageIndex);
			}

			//no virtual page is mapped
			fixed (uint* virtualToPhysical = _rvtVirtualToPhysicalCPUData)
			{
				// Filling each byte with 0xff makes every uint equal to INVALID_VIRTUAL_PAGE.
				UnsafeUtility.MemSet(virtualToPhysical, 0xff, _rvtVirtualToPhysicalCPUData.Length * sizeof(uint));
			}

			// Both GPU buffers receive the same empty table, and the full-update flag makes the
			// next AsyncUpdate rewrite the shader buffer from the intermediate one.
			_rvtIntermediateVirtualToPhysicalGPUData.SetData(_rvtVirtualToPhysicalCPUData);
			_virtualToPhysicalFullUpdate = true;
			_rvtVirtualToPhysicalGPUData.SetData(_rvtVirtualToPhysicalCPUData);
		}
		
		//Virtual texture
		private uint _rvtVirtualSideSizeInTexels;
		/// <summary>
		/// A power of two, set by the constructor.
		/// </summary>
		private uint _rvtVirtualSideSizeInPages;
		
		/// <summary>
		/// Count followed by keys; see the constructor.
		/// </summary>
		private GraphicsBuffer _rvtFeedbackData;
		private GraphicsBuffer _rvtVirtualPageNeededFlagsData;

		private ComputeShader _rvtComputeShader;
		
		private ComputeKernel _rvtFeedbackInitVirtualPageNeededFlagsKernel;
		private ComputeKernel _rvtFeedbackInitFeedbackDataKernel;
		private ComputeKernel _rvtFeedbackGatherKernel;
		private ComputeKernel _rvtUpdateVirtualToPhysicalKernel;
		private ComputeKernel _rvtHeightBlendDecalsToTerrainAndPack;
		
		//Stores what pages is indirected where
		private uint[] _rvtVirtualToPhysicalCPUData;			//No need to store FirstEmptyLeaf represents the cpu data because will mess with individual updates

		private GraphicsBuffer _rvtIntermediateVirtualToPhysicalGPUData;			//Intermediary buffer to store all changes made just after new bake done
																				//so if new bake is requested a new gpu buffer is needed and will
																				//take at least 1 frame to update, that's the way to avoid it!
																				//Is also useful because we can cycle updates between multiple buffer at each frame if we do full copy
		
		private GraphicsBuffer _rvtVirtualToPhysicalGPUData;					//Contains the graphics buffer containing data to give to shaders
																				//0000MMMMPPPPPPPPPPPPPPPPPPPPPPPP
		private const int MaxIncrementalVirtualToPhysicalUpdates = 64;

		//kept outside of last frame updated tiles because can be an ancient tile not updated for a long time
		private UnsafeList<uint> _virtualToPhysicalChangedPages;
		
		private SplatMapBaker _splatMapBaker;

		//decals support
		private DecalsBaker _decalsBaker;

		//Temporary allocations cached
		private UnsafeList<int> _tilesInBakingArea;

		//Readback buffers to know virtual pages needed (feedback data)
		private NativeUnityResource.GraphicsBuffer _rvtFeedbackDataNative;
		private GraphicsReadback<uint> _rvtFeedbackDataReadback;

		/// <summary>
		/// Added to each page's mip when baking splatmaps.
		/// </summary>
		private uint _deltaMipToMatchRVTTexelDensityForDetails;

		//Feedback gather data
		private UnsafeHashSet<uint> _virtualPagesNeededNoOrder;
		/// <summary>
		/// Sorted copy of the set, read by UpdateBakings and GetVirtualPagesNeeded.
		/// </summary>
		private UnsafeList<uint> _virtualPagesNeeded;

		//Virtual pages management for runtime baking
		private UnsafeHashMap<uint, VirtualPageInfo> _existingVirtualPagesInfo;     //position in meters inside entry : page lastRequestedFrame
		private UnsafeList<uint> _physicalPagesFreeList;     //conserve free pages index
		/// <summary>
		/// Indexed by physical page; each slot holds the virtual page key mapped there, or
		/// INVALID_VIRTUAL_PAGE.
		/// </summary>
		private UnsafeList<uint> _physicalToVirtualPage;     //association of physical pages with virtual pages (xy[16bits:16bits] corresponding to dimension ViewTextureSideSizeInPages with y being slow
		private UnsafeList<ReplaceCandidate> _replaceCandidates; //scratch buffer for selecting oldest virtual pages to recycle

		//to manage shifted virtual pages
		private UnsafeHashSet<uint> _rvtShiftVirtualPagesToRemove;
		/// <summary>
		/// Scratch sets for a re-offset, cleared after each use.
		/// </summary>
		private UnsafeHashMap<uint, VirtualPageInfo> _rvtShiftVirtualPagesToAdd;
		private Vector3 _rvtVirtualTextureWorldCenterPos = Vector3.positiveInfinity; //World position in meters. XZ is the center of the RVT, Y = 0 (wanted height)
		/// <summary>
		/// Camera XZ minus the centre's XZ, in meters.
		/// </summary>
		private Vector2 _virtualDeltaPos = Vector2.positiveInfinity;
		/// <summary>
		/// A whole number of pages in meters, at least 64 m.
		/// </summary>
		private float _virtualSideSizeMarginForReoffsettingInMeter;
		/// <summary>
		/// Mip count of a grid whose side is the virtual page count, as computed by TextureHelper.
		/// </summary>
		private int _rvtVirtualMipCount;

		//Physical textures
		//In texels
		private uint _rvtPhysicalSideSizeInTexels;
		private uint _rvtPhysicalSidePageCount;
		private uint _rvtPhysicalPagesCount;
		
		//To change automatically dynamically the needed mip offset depending on the frame requests
		private uint _requiredPageCountToStartLoweringPrecision;
		private uint _requiredPageCountToStopLoweringPrecision;
		private uint _requiredPageCountToStartIncreasingPrecision;
		private uint _requiredPageCountToStopIncreasingPrecision;

		//compression related	(could be a separate class)
		private bool _compressed = true;
		private NativeUnityResource.GraphicsBuffer _bcnCompressedBufferNative;
		private TextureDescription[] _bcnCompressedBufferNativeDesc = new TextureDescription[(int)PhysicalTextureTypes.count];
		private BCnCompresser _bcnCompresser;

		private uint _texelCountPerMeter = 1024u;
		
		private TerrainBigFile _terrainBigFile;

		//We change bias dynamically depending on requested tiles? And if full, display blur is too deeper?
		private enum PrecisionEvolvingState {Decreasing, Upgrading, Optimal}

		private float _currentMipBias;
		/// <summary>
		/// Unclamped count from element 0 of the feedback.
		/// </summary>
		private uint _gpuRequestedVTPagesCount;	//The last amount of vt requested by the GPU
		private PrecisionEvolvingState _precisionEvolvingState = PrecisionEvolvingState.Optimal;

		private UnityEngine.Rendering.LocalKeyword _doHeightBlendKeyword;
	}
}
