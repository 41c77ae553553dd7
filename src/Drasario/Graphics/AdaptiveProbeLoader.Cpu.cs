/*
 * Loads baked irradiance and shadow probe data and binds it as global shader state, either from a
 * streamed big file split into one or more regions or from two serialized container assets.
 * OnEnable starts Apply with load true, which reads the data, builds GPU buffers and 3D textures,
 * and binds them. OnBeginCameraRendering turns probe GI and shadows off for cameras outside this
 * object's layer or rendering-layer mask, and calls Apply with load false to rebind the resources
 * already built. During a load, Apply yields after every _maximumApplyPerFrame uploads, so a large
 * load is spread across frames. Static flags shared by every instance coordinate the two: Unload
 * requests cancellation and waits for a running Apply to finish before it releases buffers and
 * textures.
 */
using Drasario.Common;
using Drasario.Streaming;
using System;
using System.Threading.Tasks;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using uint3 = global::Unity.Mathematics.uint3;

namespace Drasario.Graphics
{
    /// <summary>
    /// Makes OnEnable, OnDisable and the camera callback run in the editor as well, so probe data
    /// is bound outside play mode too.
    /// </summary>
    [ExecuteInEditMode]
    public class AdaptiveProbeLoader : MonoBehaviour
    {
        /// <summary>
        /// Source used when _useBigFile is set; Apply reads the description, indirection,
        /// scale-offsets and region data from it, and calls Unload on it at the end of every Apply.
        /// </summary>
        [SerializeField]
        private AdaptiveProbeBigFile _bigFile;

        public AdaptiveProbeBigFile BigFile
        {
            get => _bigFile;
            set => _bigFile = value;
        }

        /// <summary>
        /// The two containers are read only when _useBigFile is false.
        /// </summary>
        [SerializeField]
        private IrradianceProbeContainer _irradianceContainer;
        [SerializeField]
        private ShadowProbeContainer _shadowContainer;
        [SerializeField]
        private float _irradianceNormalBias;
        [SerializeField]
        private float _shadowNormalBias;
        /// <summary>
        /// Chooses between the big-file path and the container path inside Apply.
        /// </summary>
        [SerializeField]
        private bool _useBigFile = true;
        [SerializeField]
        private float _shadowFadeLength = 1f;

        /// <summary>
        /// ANDed with the camera's DrasarioSRPCamera.RenderingLayerMask; the default int.MaxValue
        /// sets every bit except the sign bit.
        /// </summary>
        [SerializeField]
        private int _renderingLayerMask = int.MaxValue;
        /// <summary>
        /// Number of texture creations or region uploads Apply performs before it yields a frame;
        /// the count is shared by the irradiance and shadow loops.
        /// </summary>
        [SerializeField]
        private int _maximumApplyPerFrame = 256;

        /// <summary>
        /// Structured buffer holding all regions' raw irradiance bytes; used only when the file
        /// does not store irradiance in textures.
        /// </summary>
        private GraphicsBuffer _buffer;
        /// <summary>
        /// One scale-offset entry per region; built only when the file has more than one region.
        /// </summary>
        private GraphicsBuffer _scaleOffsetBuffer;
        private Texture3D _indirection;
        /// <summary>
        /// Irradiance atlas textures: index 0 uses the L0 format and every later index uses the
        /// L1-L2 format.
        /// </summary>
        private Texture3D[] _texsProp;
        /// <summary>
        /// Either an atlas owned by this component or, on the container path, a reference to the
        /// container's texture.
        /// </summary>
        private Texture3D _shadowTexture;
        /// <summary>
        /// Reset to 1 on every Apply; only the big-file path overwrites it from the description.
        /// </summary>
        private uint _regionCount;
        private Matrix4x4 _shadowTransformationMatrix;
        /// <summary>
        /// Read only when load is true; rebinding calls reuse the description from the last load.
        /// </summary>
        private AdaptiveProbeBigFile.Description _bigFileDescription;
        /// <summary>
        /// Per-region shadow texel resolution; it stays zero on the container path.
        /// </summary>
        private Vector3Int _shadowRegionResolution = Vector3Int.zero;
        /// <summary>
        /// These flags are static, so an Apply or Unload on one loader instance also blocks or
        /// cancels the same work on any other instance.
        /// </summary>
        private static bool _isApplying;
        private static bool _isApplied;
        private static bool _cancelApply;
        private static bool _isUnloading;

        private void OnEnable()
        {
            // The Task is discarded; Apply catches and logs its own exceptions.
            _ = Apply(load: true);
            RenderPipelineManager.beginCameraRendering += OnBeginCameraRendering;
        }

        private void OnDisable()
        {
            // Unsubscribes before Unload so no camera callback can start a rebinding Apply after
            // the resources are released.
            RenderPipelineManager.beginCameraRendering -= OnBeginCameraRendering;
            _ = Unload();
        }

        private void OnBeginCameraRendering(ScriptableRenderContext context, Camera camera)
        {
            var drasarioSrpCamera = camera.GetComponent<DrasarioSRPCamera>();

            // Reflection cameras that render nothing return without touching state, so the
            // bindings set up for the previous camera stay in place.
            if (camera.cameraType == CameraType.Reflection && camera.cullingMask == 0 && drasarioSrpCamera != null && drasarioSrpCamera.RenderingLayerMask == 0) return;
            if (GraphicsHelper.IsUICamera(camera)) return;

            // A camera without DrasarioSRPCamera always counts as excluded.
            if ((camera.cullingMask & 1 << gameObject.layer) == 0 || drasarioSrpCamera == null || (_renderingLayerMask & drasarioSrpCamera.RenderingLayerMask) == 0)
            {
                // Disables only on the first excluded camera after an apply. Resetting _isApplied
                // makes the next included camera rebind. For example, on layer 3 the test bit is 1
                // << 3 = 8, and a culling mask without bit 8 excludes the camera.
                if (_isApplied)
                {
                    _isApplied = false;
                    IrradianceProbeShaderUtils.DisableProbeGI();
                    ShadowProbeShaderUtil.Disable();
                }

                return;
            }

            // With load false Apply reaches no await, so the rebind completes synchronously before
            // this camera renders.
            if (!_isApplied) { _ = Apply(load: false); }
        }

        /// <summary>
        /// With load true it waits for any running Apply or Unload and then loads. With load false
        /// it only rebinds the resources kept in fields, and it skips the work if another Apply is
        /// running.
        /// </summary>
        private async Task Apply(bool load)
        {
            // NOTE: Use this when a function is not re-entrant
            if (load)
            {
                while (_isApplying || _isUnloading) await Task.Yield();
            }

            // Rebinding callers do not wait; they drop out while another Apply is in progress.
            if (_isApplying) return;

            int tick = 0;
            _isApplying = true;
            // Clears a cancel request left by an earlier Unload that had no running Apply to stop.
            _cancelApply = false;
            try
            {

            bool hasIrradiance = false;
            bool hasShadow = false;

            // A single region selects the non-indirected shader paths below and is passed to
            // ShadowProbeShaderUtil.Enable.
            _regionCount = 1;

            if (_useBigFile)
            {
                if (_bigFile != null)
                {
                    // Falls back to Monolithic when no StreamingPreferencesSettings instance
                    // exists.
                    var bigFileType = TrueSingleton<StreamingPreferencesSettings>.Instance != null ? TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse : StreamingPreferencesSettings.BigFileType.Monolithic;
                    // Filled only on load; it is used only by the indirection read that also
                    // happens only on load.
                    uint3 offset = default;

                    if (load)
                    {
                        AdaptiveProbeBigFile.Initialize(ref _bigFile, bigFileType);
                        // Cleared before reading so it stays null unless this file has more than
                        // one region.
                        _indirection = null;
                        _bigFileDescription = AdaptiveProbeBigFile.GetDescription(ref _bigFile, bigFileType, out offset);
                    }

                    // On a rebind these values come from the description read at the last load.
                    _shadowTransformationMatrix = _bigFileDescription.transformation;
                    _regionCount = _bigFileDescription.regionCount;

                    // Several regions share one atlas; the indirection texture and per-region
                    // scale-offsets let shaders map a position to its region.
                    if (_bigFileDescription.regionCount > 1)
                    {
                        if (load)
                        {
                            _indirection = AdaptiveProbeBigFile.LoadIndirectionImmediate(ref _bigFile, bigFileType, offset);

                            var scaleOffsets = new AdaptiveProbeScaleOffset[_bigFileDescription.regionCount];
                            for (uint i = 0; i < _bigFileDescription.regionCount; i++)
                            {
                                // Reads the scale-offset of region i into its slot in the array.
                                AdaptiveProbeBigFile.LoadScaleOfset(ref _bigFile, i, bigFileType, out var scaleOffset);
                                scaleOffsets[i] = scaleOffset;
                            }
                            AdaptiveProbeShaderUtils.UploadScaleOffsetToBuffer(ref _scaleOffsetBuffer, scaleOffsets);
                        }

                        // Runs on both load and rebind, binding the kept buffer and indirection
                        // texture as globals.
                        AdaptiveProbeShaderUtils.ApplyMulti(_scaleOffsetBuffer, _indirection);
                    }

                    if (_bigFileDescription.irradianceDesc.enabled)
                    {
                        byte[] data = null;
                        ProbeUniformGridBounds bounds = default;
                        // The bounds are needed only to build debugger descriptions, which are
                        // built only on load.
                        if (load) bounds = ProbeUniformGridBounds.ComputeBoundsFromTransformation(_bigFileDescription.transformation);

                        if (_bigFileDescription.irradianceDesc.useTextures)
                        {
                            if (load)
                            {
                                // The count depends on whether the encoding stores more than L0
                                // coefficients.
                                uint textureCount = IrradianceProbeShaderUtils.GetTextureCount(_bigFileDescription.irradianceDesc.encodingType != IrradianceProbeEncoder.Type.L0);
                                var textures = new Texture3D[textureCount];
                                _texsProp = textures;

                                var settings = new IrradianceProbeEncoder.Settings()
                                {
                                    type = _bigFileDescription.irradianceDesc.encodingType,
                                    useTexture = true,
                                    compressionFlags = _bigFileDescription.irradianceDesc.compressionFlags,
                                    useHalfForUncompressedHDRFormat = _bigFileDescription.irradianceDesc.useHalf
                                };
                                // Gives one format for texture 0 (L0) and one for the remaining
                                // L1-L2 textures.
                                IrradianceProbeEncoder.ComputeFormat(settings, out var format, out var formatL1L2);

                                // The atlas packs the regions in x and y only; depth stays the
                                // single-region z resolution, so each region fills a full-depth
                                // block at the offset GetTextureOffset returns.
                                var textureSize = IrradianceProbeShaderUtils.FindOptimalTextureResolution(_bigFileDescription.resolution, _bigFileDescription.regionCount);
                                for (uint i = 0; i < textureCount; i++)
                                {
                                    var textureFormat = (i == 0) ? format : formatL1L2;
                                    textures[i] = new Texture3D(textureSize.x, textureSize.y, _bigFileDescription.resolution.z, textureFormat.texture, false)
                                    {
                                        name = $"AdaptiveProbe Irradiance Texture {i}",
                                        hideFlags = HideFlags.DontSaveInBuild | HideFlags.HideAndDontSave
                                    };
                                    // Uploads the empty atlas and drops its CPU copy; it is filled
                                    // only by GPU CopyTexture calls afterwards.
                                    textures[i].Apply(false, true);

                                    ++tick;
                                    // After the yield, a cancel jumps to endOfApply, which skips
                                    // the remaining uploads and bindings.
                                    if (tick >= _maximumApplyPerFrame)
                                    {
                                        await Task.Yield();
                                        if (_cancelApply) goto endOfApply;
                                        tick = 0;
                                    }
                                }

                                // Region-sized readable staging textures: each region's bytes are
                                // written into them on the CPU and then copied on the GPU into the
                                // region's slot in the atlas.
                                var tempUploadTextureAll = new Texture3D(_bigFileDescription.resolution.x, _bigFileDescription.resolution.y, _bigFileDescription.resolution.z, format.texture, false) { name = "AdaptiveProbeLoader temporary irradiance L0 upload texture" };
                                var tempUploadTextureL1L2 = new Texture3D(_bigFileDescription.resolution.x, _bigFileDescription.resolution.y, _bigFileDescription.resolution.z, formatL1L2.texture, false) { name = "AdaptiveProbeLoader temporary irradiance L1-L2 upload texture" };
                                // Sized for a single region and reused for every region.
                                data = new byte[_bigFileDescription.irradianceDesc.regionSizeInBytes];
                                var descriptions = new IrradianceProbeDebugger.Description[_bigFileDescription.regionCount];
                                for (uint i = 0; i < _bigFileDescription.regionCount; i++)
                                {
                                    AdaptiveProbeBigFile.LoadDataImmediate(ref _bigFile, i, bigFileType, 0, ref data, 0, _bigFileDescription.irradianceDesc.regionSizeInBytes, out var scaleOffset);
                                    var textureOffset = IrradianceProbeShaderUtils.GetTextureOffset(_bigFileDescription.resolution, i, _bigFileDescription.regionCount);

                                    // Walks through the region's bytes in texture order: the L0
                                    // texture first, then each L1-L2 texture.
                                    uint dataOffset = 0;
                                    for (uint j = 0; j < textureCount; j++)
                                    {
                                        var texture = (j == 0) ? tempUploadTextureAll : tempUploadTextureL1L2;

                                        // The scale and offset are relative to the whole grid. For
                                        // example, with min 0, extents 10, scale 2 and offset 0.5,
                                        // the region's extents become 5 and its min becomes 0 +
                                        // 0.5 × 20 = 10, giving a center of 15 and a span of 10 to
                                        // 20.
                                        var transformedBounds = bounds;
                                        transformedBounds.extents = Vector3.Scale(transformedBounds.extents, math.rcp(scaleOffset.scale));
                                        var transformedBoundsMin = ProbeUniformGridBounds.Min(bounds);
                                        transformedBoundsMin += Vector3.Scale(scaleOffset.offset, bounds.extents * 2);
                                        transformedBounds.center = transformedBoundsMin + transformedBounds.extents;

                                        descriptions[i] = new IrradianceProbeDebugger.Description()
                                        {
                                            probeIndex = -1,
                                            resolution = _bigFileDescription.resolution,
                                            transform = ProbeUniformGridBounds.ComputeTransformationFromBounds(transformedBounds),
                                            validityThreshold = 0
                                        };

                                        // The size of one mip of the staging texture in its own
                                        // format, which is also how many bytes this texture takes
                                        // from data.
                                        var textureSizeInBytes = GraphicsFormatUtility.ComputeMipmapSize(texture.width, texture.height, texture.depth, texture.graphicsFormat);

                                        unsafe
                                        {
                                            // Copies the encoded bytes straight into the texture's
                                            // native pixel data, so the data must already use the
                                            // texture's exact format layout; fixed pins the
                                            // managed array during the copy.
                                            var dstNative = texture.GetPixelData<byte>(0).GetUnsafePtr();
                                            fixed (byte* srcPtr = data)
                                            {
                                                var src = srcPtr + dataOffset;
                                                UnsafeUtility.MemCpy(dstNative, src, textureSizeInBytes);
                                            }
                                        }

                                        // Uploads the staging contents to the GPU while keeping
                                        // the texture readable for the next region.
                                        texture.Apply(false, false);

                                        // Copies slice by slice because this CopyTexture overload
                                        // copies a rectangle within one slice, placing slice k at
                                        // textureOffset in atlas slice k.
                                        for (var k = 0; k < texture.depth; k++)
                                        {
                                            UnityEngine.Graphics.CopyTexture(texture, k, 0, 0, 0, texture.width, texture.height, textures[j], k, 0, textureOffset.x, textureOffset.y);
                                        }

                                        dataOffset += textureSizeInBytes;
                                        ++tick;
                                        if (tick >= _maximumApplyPerFrame)
                                        {
                                            await Task.Yield();
                                            if (_cancelApply)
                                            {
                                                // Staging textures are released before abandoning
                                                // the load; the atlas textures stay in _texsProp for
                                                // Unload.
                                                GraphicsHelper.DisposeTexture3D(ref tempUploadTextureAll);
                                                GraphicsHelper.DisposeTexture3D(ref tempUploadTextureL1L2);
                                                goto endOfApply;
                                            }
                                            tick = 0;
                                        }
                                    }
                                }

                                GraphicsHelper.DisposeTexture3D(ref tempUploadTextureAll);
                                GraphicsHelper.DisposeTexture3D(ref tempUploadTextureL1L2);

                                IrradianceProbeDebugger.RegisterDescription(descriptions, load: true);
                            }

                            // A single region is bound without the scale-offset buffer or the
                            // indirection texture.
                            if (_regionCount <= 1)
                            {
                                IrradianceProbeShaderUtils.Apply(_bigFileDescription.irradianceDesc.remapData, _bigFileDescription.transformation, _texsProp, _irradianceNormalBias);
                            }
                            else
                            {
                                IrradianceProbeShaderUtils.Apply(_bigFileDescription.irradianceDesc.remapData, _bigFileDescription.transformation, _scaleOffsetBuffer, _indirection, _texsProp, _bigFileDescription.resolution, _irradianceNormalBias);
                            }
                        }
                        else
                        {
                            if (load)
                            {
                                // All regions are stored back to back; for example, 3 regions of
                                // 4096 bytes make 12288 bytes, with region 2 starting at 8192.
                                data = new byte[_bigFileDescription.irradianceDesc.regionSizeInBytes * _bigFileDescription.regionCount];
                                uint dataOffset = 0;

                                var descriptions = new IrradianceProbeDebugger.Description[_bigFileDescription.regionCount];
                                for (uint i = 0; i < _bigFileDescription.regionCount; i++)
                                {
                                    AdaptiveProbeBigFile.LoadDataImmediate(ref _bigFile, i, bigFileType, 0, ref data, dataOffset, _bigFileDescription.irradianceDesc.regionSizeInBytes, out var scaleOffset);

                                    // Same region bounds as in the texture path: extents divided
                                    // by the scale, and min shifted by the offset times the full
                                    // grid size.
                                    var transformedBounds = bounds;
                                    transformedBounds.extents = Vector3.Scale(transformedBounds.extents, math.rcp(scaleOffset.scale));
                                    var transformedBoundsMin = ProbeUniformGridBounds.Min(bounds);
                                    transformedBoundsMin += Vector3.Scale(scaleOffset.offset, bounds.extents * 2);
                                    transformedBounds.center = transformedBoundsMin + transformedBounds.extents;

                                    descriptions[i] = new IrradianceProbeDebugger.Description()
                                    {
                                        probeIndex = -1,
                                        resolution = _bigFileDescription.resolution,
                                        transform = ProbeUniformGridBounds.ComputeTransformationFromBounds(transformedBounds),
                                        validityThreshold = 0
                                    };

                                    dataOffset += _bigFileDescription.irradianceDesc.regionSizeInBytes;
                                }
                                IrradianceProbeDebugger.RegisterDescription(descriptions, load: true);

                                // The whole array is uploaded at once, using shStride as the
                                // element stride.
                                IrradianceProbeShaderUtils.UploadByteToBuffer(ref _buffer, data, _bigFileDescription.irradianceDesc.shStride);
                            }

                            if (_regionCount <= 1)
                            {
                                // The boolean tells the shader whether L1-L2 coefficients follow
                                // the L0 data.
                                IrradianceProbeShaderUtils.Apply(_bigFileDescription.irradianceDesc.remapData, _bigFileDescription.transformation, _bigFileDescription.resolution, _buffer, _bigFileDescription.irradianceDesc.encodingType != IrradianceProbeEncoder.Type.L0, _bigFileDescription.irradianceDesc.useHalf, _irradianceNormalBias);
                            }
                            else
                            {
                                IrradianceProbeShaderUtils.Apply(_bigFileDescription.irradianceDesc.remapData, _bigFileDescription.transformation, _scaleOffsetBuffer, _indirection, _bigFileDescription.resolution, _buffer, _bigFileDescription.irradianceDesc.encodingType != IrradianceProbeEncoder.Type.L0, _bigFileDescription.irradianceDesc.useHalf, _irradianceNormalBias);
                            }
                        }

                        hasIrradiance = true;
                        // Drops the local references so the large arrays can be collected.
                        data = null;
                        bounds = default;
                    }

                    if (_bigFileDescription.shadowDesc.enabled)
                    {
                        if (load)
                        {
                            // For example, a probe resolution of (16,16,8) with a shadow
                            // resolution of 4 gives (64,64,32) texels per region.
                            _shadowRegionResolution = _bigFileDescription.resolution * _bigFileDescription.shadowDesc.shadowResolution;

                            var textureSize = IrradianceProbeShaderUtils.FindOptimalTextureResolution(_shadowRegionResolution, _bigFileDescription.regionCount);

                            // Uncompressed R8 is the default; each known compression type maps to
                            // its block format.
                            var format = TextureFormat.R8;
                            if (_bigFileDescription.shadowDesc.compression == ShadowProbeCompressionType.BC4)
                            {
                                format = TextureFormat.BC4;
                            }
                            else if (_bigFileDescription.shadowDesc.compression == ShadowProbeCompressionType.ASTC_4x4)
                            {
                                format = TextureFormat.ASTC_4x4;
                            }
                            else if (_bigFileDescription.shadowDesc.compression == ShadowProbeCompressionType.ASTC_6x6)
                            {
                                format = TextureFormat.ASTC_6x6;
                            }

                            // The atlas is uploaded empty and made non-readable, like the
                            // irradiance atlas.
                            var tempUploadTexture = new Texture3D(textureSize.x, textureSize.y, _shadowRegionResolution.z, format, false) { name = "AdaptiveProbe Shadow Texture", hideFlags = HideFlags.DontSaveInBuild | HideFlags.HideAndDontSave };
                            tempUploadTexture.Apply(false, true);
                            _shadowTexture = tempUploadTexture;

                            // The same variable now holds the region-sized readable staging
                            // texture.
                            tempUploadTexture = new Texture3D(_shadowRegionResolution.x, _shadowRegionResolution.y, _shadowRegionResolution.z, format, false) { name = "AdaptiveProbeLoader temporary shadow upload texture" };

                            var data = new byte[_bigFileDescription.shadowDesc.regionSizeInBytes];
                            for (uint i = 0; i < _bigFileDescription.regionCount; i++)
                            {
                                // In each region record the shadow bytes follow the irradiance
                                // bytes, so reading starts at the irradiance region size.
                                AdaptiveProbeBigFile.LoadDataImmediate(ref _bigFile, i, bigFileType, srcOffset: _bigFileDescription.irradianceDesc.regionSizeInBytes, ref data, 0, _bigFileDescription.shadowDesc.regionSizeInBytes, out var scaleOffset);

                                var textureOffset = IrradianceProbeShaderUtils.GetTextureOffset(_shadowRegionResolution, i, _bigFileDescription.regionCount);

                                unsafe
                                {
                                    var dstNative = tempUploadTexture.GetPixelData<byte>(0).GetUnsafePtr();
                                    fixed (byte* srcPtr = data)
                                    {
                                        var textureSizeInBytes = GraphicsFormatUtility.ComputeMipmapSize(tempUploadTexture.width, tempUploadTexture.height, tempUploadTexture.depth, tempUploadTexture.graphicsFormat);

                                        // The stored region size must equal the staging texture's
                                        // byte size; otherwise the load logs and stops.
                                        if (textureSizeInBytes != _bigFileDescription.shadowDesc.regionSizeInBytes)
                                        {
                                            IDrasarioLogger.Log<GraphicsLogTag>(nameof(AdaptiveProbeLoader), "Unexpected error");
                                            goto endOfApply;
                                        }

                                        UnsafeUtility.MemCpy(dstNative, srcPtr, textureSizeInBytes);
                                    }
                                }

                                tempUploadTexture.Apply(false, false);

                                // Each depth slice goes to the same slice of the atlas, at the
                                // region's x/y offset.
                                for (var j = 0; j < tempUploadTexture.depth; j++)
                                {
                                    UnityEngine.Graphics.CopyTexture(tempUploadTexture, j, 0, 0, 0, tempUploadTexture.width, tempUploadTexture.height, _shadowTexture, j, 0, textureOffset.x, textureOffset.y);
                                }

                                ++tick;
                                if (tick >= _maximumApplyPerFrame)
                                {
                                    await Task.Yield();

                                    if (_cancelApply)
                                    {
                                        GraphicsHelper.DisposeTexture3D(ref tempUploadTexture);
                                        goto endOfApply;
                                    }

                                    tick = 0;
                                }
                            }

                            GraphicsHelper.DisposeTexture3D(ref tempUploadTexture);
                            tempUploadTexture = null;
                            data = null;
                        }

                        hasShadow = true;
                    }
                }
            }
            else
            {
                // Container data is bound on every Apply; the debugger description is registered
                // only on load.
                if (_irradianceContainer != null)
                {
                    IrradianceProbeShaderUtils.Apply(_irradianceContainer.remap, _irradianceContainer.transformation, _irradianceContainer.textures, _irradianceNormalBias);

                    if (load)
                    {
                        var resolution = _irradianceContainer.GetTextureResolution();
                        var description = new IrradianceProbeDebugger.Description()
                        {
                            probeIndex = -1,
                            resolution = resolution,
                            transform = _irradianceContainer.transformation,
                            validityThreshold = 0
                        };
                        IrradianceProbeDebugger.RegisterDescription(description, load: true);
                    }

                    hasIrradiance = true;
                }

                if (_shadowContainer != null)
                {
                    if (load)
                    {
                        // Only a reference is taken; the shadow region resolution stays zero and
                        // the region count stays 1 here.
                        _shadowTransformationMatrix = _shadowContainer.Transformation;
                        _shadowTexture = _shadowContainer.Texture;
                    }

                    hasShadow = _shadowTexture != null;
                }
            }

            // Irradiance was already bound inside the branches above; this only clears it when no
            // source supplied any.
            if (!hasIrradiance)
            {
                IrradianceProbeShaderUtils.DisableProbeGI();
            }

            if (hasShadow)
            {
                // The region count and region resolution let the shader find a region's block in
                // the shadow atlas.
                ShadowProbeShaderUtil.Enable(_shadowTexture, _shadowTransformationMatrix, _regionCount, _shadowRegionResolution, _shadowNormalBias, _shadowFadeLength);
            }
            else
            {
                ShadowProbeShaderUtil.Disable();
            }

        // Reached on normal completion and after a cancel or a size mismatch. It releases the big
        // file's loaded data and marks the loader applied, so the camera callback stops triggering
        // rebinds.
        endOfApply:

            if (_bigFile != null) _bigFile.Unload();

            _isApplied = true;
            }
            catch (Exception e)
            {
                // Exceptions are logged here because every caller discards the Task.
                UnityEngine.Debug.LogException(e);
            }
            finally
            {
                // Clearing these lets a waiting Apply or Unload continue.
                _isApplying = false;
                _cancelApply = false;
            }
        }

        private async Task Unload()
        {
            // _isUnloading makes a loading Apply wait. _cancelApply stops a running Apply at its
            // next yield, and Unload waits until it has exited.
            _isUnloading = true;
            _cancelApply = true;
            while (_isApplying) await Task.Yield();
            // Marks nothing as bound, so the next Apply starts from the unapplied state.
            _isApplied = false;

            IrradianceProbeShaderUtils.DisableProbeGI();

            GraphicsHelper.ReleaseGraphicsBuffer(ref _buffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _scaleOffsetBuffer);
            GraphicsHelper.DisposeTexture3D(ref _indirection);

            // The atlas textures exist only after a texture-path load.
            if (_texsProp != null)
            {
                var textureCount = _texsProp.Length;
                for (var i = 0; i < textureCount; i++)
                {
                    GraphicsHelper.DisposeTexture3D(ref _texsProp[i]);
                }
                _texsProp = null;
            }

            ShadowProbeShaderUtil.Disable();
            // On the container path _shadowTexture references the container's texture, which is
            // only dropped here, not disposed.
            if (_shadowContainer == null || _shadowTexture != _shadowContainer.Texture) GraphicsHelper.DisposeTexture3D(ref _shadowTexture);
            else _shadowTexture = null;

            // Lets a loading Apply that is waiting, for example from a re-enable, proceed.
            _isUnloading = false;
        }
    }
}
