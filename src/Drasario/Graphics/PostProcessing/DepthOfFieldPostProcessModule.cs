/*
 * Renders a depth-of-field effect by recording a chain of compute dispatches into a command buffer
 * taken from the module's third input. It turns a color texture and a depth texture into a new
 * full-resolution color texture. The passes must run in this order. A one-group pass writes
 * per-camera focus data into a 16-byte history buffer. A tile pass summarizes depth and circle of
 * confusion per 32-pixel tile. A neighbor pass fills the full-path and fast-path tile buffers. A
 * prepare pass, two indirect bokeh passes, an optional median filter and a combine pass follow.
 * Temporary textures are requested and released by name around these passes, so each must outlive
 * its last recorded reader.
 */
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class DepthOfFieldPostProcessModule : IGraphicsModule
    {
        /// <summary>
        /// Indices into _computeKernels and _KernelNames. The order here must match the name array
        /// entry for entry, and Count sizes both arrays.
        /// </summary>
        private enum Kernel
        {
            ComputeDoFData,
            ComputeMinMaxDepthMaxCoC,
            ComputeNeighborMinDepthMaxCoC,
            ApplyBokehFullRes,
            ApplyBokehHalfRes,
            ApplyBokehFastFullRes,
            ApplyBokehFastHalfRes,
            MedianFilter,
            Count
        }

        /// <summary>
        /// Shader property IDs resolved once, so each frame binds parameters by integer ID rather
        /// than hashing strings. The same ID is shared by every shader that uses that property
        /// name.
        /// </summary>
        private static class Uniforms
        {
            internal static readonly int FocalLengthProperty = Shader.PropertyToID("_FocalLength");
            internal static readonly int DepthOfFieldDataProperty = Shader.PropertyToID("_DepthOfFieldData");
            internal static readonly int KernelProperty = Shader.PropertyToID("_Kernel");
            internal static readonly int KernelSizeProperty = Shader.PropertyToID("_KernelSize");
            internal static readonly int KernelSqrtSizeProperty = Shader.PropertyToID("_KernelSqrtSize");

            internal static readonly int AutoFocusDampingSpeedProperty = Shader.PropertyToID("_AutoFocusDampingSpeed");
            internal static readonly int AutoFocusRectPropertyProperty = Shader.PropertyToID("_AutoFocusRect");
            internal static readonly int TexelSize = Shader.PropertyToID("_TexelSize");
            internal static readonly int Downsample = Shader.PropertyToID("_Downsample");


            internal static readonly int InputTexture = Shader.PropertyToID("_InputTexture");
            internal static readonly int DepthTexture = Shader.PropertyToID("_DepthTexture");
            internal static readonly int PresortTexture = Shader.PropertyToID("_PresortTexture");

            internal static readonly int MinMaxDepthMaxCoCTexture = Shader.PropertyToID("_MinMaxDepthMaxCoCTexture");
            internal static readonly int NeighborMinDepthMaxCoCTexture = Shader.PropertyToID("_NeighborMinDepthMaxCoCTexture");
            internal static readonly int BokehOutputTexture = Shader.PropertyToID("_BokehOutputTexture");
            internal static readonly int FloodfillOutputTexture = Shader.PropertyToID("_FloodfillOutputTexture");
            internal static readonly int FinalTexture = Shader.PropertyToID("_FinalTexture");
            internal static readonly int FullPathTilesBuffer = Shader.PropertyToID("_FullPathTilesBuffer");
            internal static readonly int FastPathTilesBuffer = Shader.PropertyToID("_FastPathTilesBuffer");
            internal static readonly int IndirectArgsBuffer = Shader.PropertyToID("_IndirectArgsBuffer");
            internal static readonly int FilteredColorTexture = Shader.PropertyToID("_FilteredColorTexture");
            internal static readonly int MainFilterKernelSqrtSize = Shader.PropertyToID("_MainFilterKernelSqrtSize");
        }

        /// <summary>
        /// Keywords are bound to a specific shader. AUTO_FOCUS therefore needs one instance for the
        /// combine shader and one for the main compute shader.
        /// </summary>
        private struct LocalKeywords
        {
            public LocalKeyword combineDebugMode;
            public LocalKeyword combineAutoFocus;
            public LocalKeyword dofDataAutoFocus;
            public LocalKeyword preparePrefilter;
        }

        private static readonly string _PrepareKernelName = "Prepare";
        private static readonly string _CombineKernelName = "Combine";
        /// <summary>
        /// Names looked up in _computeShader by CreateInternal. Renaming a kernel in the shader
        /// without updating this list makes creation fail.
        /// </summary>
        private static readonly string[] _KernelNames = new string[(int)Kernel.Count]
        {
            "ComputeDoFData",
            "ComputeMinMaxDepthMaxCoC",
            "ComputeNeighborMinDepthMaxCoC",
            "ApplyBokehFullRes",
            "ApplyBokehHalfRes",
            "ApplyBokehFastFullRes",
            "ApplyBokehFastHalfRes",
            "MedianFilter"
        };

        private static class Keywords
        {
            public static readonly string DebugMode = "DOF_DEBUG";
            public static readonly string AutoFocus = "AUTO_FOCUS";
            public static readonly string Prefilter = "PREFILTER";
        }

        /// <summary>
        /// Key under which the camera keeps this module's per-camera focus data buffer between
        /// frames.
        /// </summary>
        private static readonly int DoFDataIdentifier = ("DepthOfFieldData").GetHashCode();

        private float _bokehRotation = -1;

        public static readonly string Identifier = "PostProcess/DepthOfField";

        [SerializeField]
        private ComputeShader _computeShader = null;

        [SerializeField]
        private ComputeShader _prepareComputeShader = null;

        [SerializeField]
        private ComputeShader _combineComputeShader = null;

        /// <summary>
        /// Indexed by Kernel. It is null whenever creation failed or the module was destroyed, and
        /// IsCreated checks for that.
        /// </summary>
        private ComputeKernel[] _computeKernels = null;
        private ComputeKernel _prepareKernel;
        private ComputeKernel _combineKernel;

        private LocalKeywords _localKeywords = default;

        //Bokeh
        private ComputeBuffer _bokehKernelBuffer = null;
        /// <summary>
        /// CPU copies of the sample offsets, kept so a shape change can be rewritten into the
        /// existing array without reallocating.
        /// </summary>
        private Vector2[] _bokehKernelData = null;
        private ComputeBuffer _prefilterKernelBuffer = null;
        private Vector2[] _prefilterKernelData = null;

        /// <summary>
        /// Holds two three-uint dispatch argument sets. The first, at byte offset 0, drives the
        /// full-path bokeh pass. The second, at byte offset 12, drives the fast-path pass.
        /// </summary>
        private GraphicsBuffer _indirectArgsBuffer = null;
        private GraphicsBuffer _fullPathTilesBuffer = null;
        private GraphicsBuffer _fastPathTilesBuffer = null;

        /// <summary>
        /// Shutter count and rotation that the bokeh offsets were last built for.
        /// GenerateBokehKernel compares them to decide whether to rebuild.
        /// </summary>
        private int _shutterCount;
        private DepthOfFieldQuality _quality = null;
        /// <summary>
        /// Reset contents written into _indirectArgsBuffer each frame: a group count of 0 in X and
        /// 1 in Y and Z for both argument sets.
        /// </summary>
        private uint[] _indirectResetDatas = null;
        private DrasarioSRPProfileMarker _marker = default;

        /// <summary>
        /// The arguments 3 and 1 equal the number of inputs and outputs declared by
        /// GetInputTypesInternal and GetOutputTypesInternal.
        /// </summary>
        private DepthOfFieldPostProcessModule() : base(3, 1)
        {
        }

        /// <summary>
        /// All four conditions must hold. A failed kernel lookup in CreateInternal leaves
        /// _computeKernels null, so this reports false after such a failure.
        /// </summary>
        public override bool IsCreated()
        {
	        return _computeShader != null 
	               && _computeKernels != null 
	               && _indirectArgsBuffer != null 
	               && DrasarioSRPProfileMarker.IsValid(_marker);
        }

        /// <summary>
        /// Builds everything Execute needs. It returns false as soon as any kernel in _KernelNames
        /// cannot be found.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
	        DrasarioSRPProfileMarker.Create(ref _marker, DepthOfFieldPostProcessDebugger.MarkerName);

            _localKeywords = new LocalKeywords()
            {
                combineDebugMode = new LocalKeyword(_combineComputeShader, Keywords.DebugMode),
                combineAutoFocus = new LocalKeyword(_combineComputeShader, Keywords.AutoFocus),
                dofDataAutoFocus = new LocalKeyword(_computeShader, Keywords.AutoFocus),
                preparePrefilter = new LocalKeyword(_prepareComputeShader, Keywords.Prefilter)
            };

            _computeKernels = new ComputeKernel[(int)Kernel.Count];

            for (var i = 0; i < (int)Kernel.Count; i++)
            {
                // TryCreate can return an invalid kernel instead of throwing, hence the explicit
                // validity check below.
                _computeKernels[i] = ComputeKernel.TryCreate(_computeShader, _KernelNames[i]);

                if (!ComputeKernel.IsValid(in _computeKernels[i]))
                {
	                // Clearing the array keeps IsCreated false so the module is not treated as
	                // usable with a partial kernel set.
	                _computeKernels = null;
	                return false;
                }
            }

            _prepareKernel = ComputeKernel.TryCreate(_prepareComputeShader, _PrepareKernelName);
            _combineKernel = ComputeKernel.TryCreate(_combineComputeShader, _CombineKernelName);

            // Six uints, matching the two argument sets described on the field.
            _indirectArgsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 6, sizeof(uint));
            _indirectArgsBuffer.name = "_indirectArgsBuffer";

            _indirectResetDatas = new uint[6]
            {
                0, 1, 1,
                0, 1, 1
            };

            _indirectArgsBuffer.SetData(_indirectResetDatas);

            // Subscribing keeps _quality current when the global quality level changes. The
            // immediate call loads it for the first frame, because Execute bypasses while _quality
            // is null.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        /// <summary>
        /// Releases everything CreateInternal and Execute allocated. Each field is nulled after
        /// release, so a second call or a later CreateInternal starts from a clean slate.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
	        // Unsubscribing first stops OnQualityChanged from repopulating _quality after it is
	        // cleared below.
	        GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;

	        DrasarioSRPProfileMarker.Destroy(ref _marker);

            if (_computeKernels != null)
            {
                for (var i = 0; i < _computeKernels.Length; i++)
                {
	                ComputeKernel.Dispose(ref _computeKernels[i]);
                }

                _computeKernels = null;
            }

            ComputeKernel.Dispose(ref _prepareKernel);
            ComputeKernel.Dispose(ref _combineKernel);

            if (_bokehKernelBuffer != null)
            {
                _bokehKernelBuffer.Dispose();
                _bokehKernelBuffer = null;
            }

            if (_prefilterKernelBuffer != null)
            {
                _prefilterKernelBuffer.Dispose();
                _prefilterKernelBuffer = null;
            }

            if (_indirectArgsBuffer != null)
            {
                _indirectArgsBuffer.Dispose();
                _indirectArgsBuffer = null;
            }

            if (_fullPathTilesBuffer != null)
            {
                _fullPathTilesBuffer.Dispose();
                _fullPathTilesBuffer = null;
            }

            if (_fastPathTilesBuffer != null)
            {
                _fastPathTilesBuffer.Dispose();
                _fastPathTilesBuffer = null;
            }

            _indirectResetDatas = null;
        }

        /// <summary>
        /// Replaces the cached quality object. Execute reads it at the start of every frame, so a
        /// change takes effect on the next frame.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<DepthOfFieldQuality>(null, true);
        }

        /// <summary>
        /// Records the full effect for one camera. It returns false when inputs are unusable, and
        /// bypasses when the effect is off. Otherwise it writes the result texture into outputs[0].
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context,
	        ref GraphicsCullingParams cullingParams,
	        in CommandBufferDataPool commandBufferDataPool,
	        ref GraphicsModuleParams moduleParams,
	        GraphicsData[] inputs,
	        ref GraphicsData[] outputs)
        {
            var input = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            var depth = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            // Inputs with dynamic resolution scaling are rejected outright rather than bypassed,
            // since every pass sizes its textures from the descriptor's width and height.
            if (!input.IsValid ||
                input.Descriptor.useDynamicScale ||
                !depth.IsValid)
            {
	            return false;
            }

            // GetCommandBuffer reads inputs[2]; GetInputTypesInternal declares three inputs
            // (indices 0 to 2), so the command buffer input lives at the third slot of the array
            // the base class passes in.
            var commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);
            var cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            // Without a command buffer nothing can be recorded, so the module fails instead of
            // bypassing.
            if (cmdBuffer == null)
                return false;

            // Any of these cases passes the color input through unchanged. They cover no quality
            // data, the effect disabled, a camera that disallows post-processing, single-pass XR,
            // or no volume settings found. A successful TryGetSettings also supplies settings for
            // the rest of the method.
            if (_quality == null ||
                !_quality.Enabled ||
                !moduleParams.srpCamera.IsPostProcessingAllowed() ||
                moduleParams.xrPass.enabled && moduleParams.xrPass.singlePassEnabled ||
                !PostProcessVolumesManager.TryGetSettings
                <DepthOfFieldSettings, DepthOfFieldSettings.Parameters>
                (
                 in DepthOfFieldSettings.Type, 
                 moduleParams.srpCamera,
                 (DepthOfFieldSettings)_quality.DefaultSettings,
                 out var dofSettings,
                 out var settings
                )
                )
            {
	            return ByPassInternal(ref context,
		            in commandBufferDataPool,
		            ref moduleParams,
		            inputs,
		            ref outputs);
            }

            // Begin here is paired with End just before the output is created. Every return
            // between them would leave the marker open, and none exists.
            DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

            UpdateMaterialProperties(cmdBuffer, settings, _quality, moduleParams.srpCamera);

            // The Resolution value's integer form is the divisor for the working size. For
            // example, a value of 2 turns a 1920x1080 input into a 960x540 working size, with
            // integer division truncating odd sizes.
            var downsample = (int)_quality.Resolution;
            var firstCOCTexFormat = RenderTextureFormat.ARGBHalf;
            var pingPongTexFormat = RenderTextureFormat.ARGBHalf;
            const bool enableRandomWrite = true;

            var tileMaxWidth = input.Descriptor.width;
            var tileMaxHeight = input.Descriptor.height;

            var width = tileMaxWidth / downsample;
            var height = tileMaxHeight / downsample;

            // The history buffer holds one 16-byte element (four floats) per camera. A version of
            // 0 marks a freshly created buffer.
            var autoFocus = moduleParams.srpCamera.PhysicalCamera.autoFocus;
            var dofData = moduleParams.srpCamera.UpdateHistoryBuffer
	            (
	             DoFDataIdentifier,
	             GraphicsBuffer.Target.Structured,
	             1,
	             4 * 4,
	             out var version
	            );

            // On the first frame of a history buffer, the auto-focus variants stay off even if the
            // camera asks for auto-focus. From the next frame on, they follow the camera's flag.
            var init = version == 0;
            cmdBuffer.SetKeyword(_combineComputeShader, ref _localKeywords.combineAutoFocus, autoFocus && !init);
            cmdBuffer.SetKeyword(_computeShader, ref _localKeywords.dofDataAutoFocus, autoFocus && !init);
            cmdBuffer.SetKeyword(_prepareComputeShader, ref _localKeywords.preparePrefilter, _quality.Prefilter);

            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSize,
                TextureHelper.GetTextureTexelSize(width, height));

            cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.Downsample, downsample);

            cmdBuffer.BeginSample("Compute DoF Data");
            ComputeKernel kernel = _computeKernels[(int)Kernel.ComputeDoFData];

            // Only auto-focus needs the damping speed, the focus rectangle and the depth texture
            // in the data pass. Without it, the dispatch uses just the focal length and the data
            // buffer.
            if (autoFocus)
            {
                cmdBuffer.SetComputeFloatParam(_computeShader,
	                Uniforms.AutoFocusDampingSpeedProperty,
	                settings.autoFocusDampingSpeed);

                // The half-width is divided by the aspect ratio so the rectangle is square in
                // pixels. With size 0.2 at 16:9, hh is 0.1 and hw is 0.05625. Centered at (0.5,
                // 0.5), that gives (0.44375, 0.4, 0.55625, 0.6): 216x216 pixels at 1920x1080.
                var hw = settings.autoFocusSize * 0.5f / moduleParams.camera.aspect;
                var hh = settings.autoFocusSize * 0.5f;
                var rect = new Vector4
                {
                    x = settings.autoFocusX - hw,
                    y = settings.autoFocusY - hh,
                    z = settings.autoFocusX + hw,
                    w = settings.autoFocusY + hh
                };

                cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.AutoFocusRectPropertyProperty, rect);
                kernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTexture, depth.RenderTargetID);
            }

            kernel.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);
            // A single thread group, matching the single element of dofData.
            kernel.Dispatch(cmdBuffer, 1, 1, 1);
            cmdBuffer.EndSample("Compute DoF Data");

            // Tile grid size in full-resolution pixels. At 1920x1080, the ceilings below give
            // 60x34 tiles, because 1080/32 is 33.75.
            var tileSize = 32;

            int COCTileW = Mathf.CeilToInt(tileMaxWidth / (float)tileSize);
            int COCTileH = Mathf.CeilToInt(tileMaxHeight / (float)tileSize);

            cmdBuffer.BeginSample("Compute Min Depth Max CoC");
            ComputeKernel minMaxDepthMaxCoCKernel = _computeKernels[(int)Kernel.ComputeMinMaxDepthMaxCoC];

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.MinMaxDepthMaxCoCTexture,
	            COCTileW, COCTileH,
	            0,
	            FilterMode.Point,
	            firstCOCTexFormat,
	            RenderTextureReadWrite.Default,
	            1,
	            enableRandomWrite);

            minMaxDepthMaxCoCKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.DepthTexture,
	            depth.RenderTargetID);

            minMaxDepthMaxCoCKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.MinMaxDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.MinMaxDepthMaxCoCTexture));

            minMaxDepthMaxCoCKernel.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);

            cmdBuffer.SetComputeVectorParam(minMaxDepthMaxCoCKernel.ComputeShader, Uniforms.TexelSize,
             TextureHelper.GetTextureTexelSize(tileMaxWidth, tileMaxHeight));

            // Dispatched over half the full-resolution size, for example 960x540 for a 1920x1080
            // input, while writing a texture that has one texel per 32-pixel tile.
            minMaxDepthMaxCoCKernel.CeilDispatch(cmdBuffer, tileMaxWidth / 2, tileMaxHeight / 2, 1);
            cmdBuffer.EndSample("Compute Min Depth Max CoC");

            cmdBuffer.BeginSample("Compute Neighbor Min Depth Max CoC");
            ComputeKernel neighborMinDepthMaxCoCKernel = _computeKernels[(int)Kernel.ComputeNeighborMinDepthMaxCoC];

            // The tile lists must be large enough before they are bound to the neighbor kernel
            // below.
            UpdateTilesClassificationBuffers(cmdBuffer, COCTileW, COCTileH);

            // Recorded before the neighbor dispatch so the argument sets start at zero groups
            // every frame. The neighbor kernel is the only pass shown with the argument buffer
            // bound before the indirect dispatches read it.
            cmdBuffer.SetBufferData(_indirectArgsBuffer, _indirectResetDatas);

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            COCTileW, COCTileH,
	            0,
	            FilterMode.Point,
	            RenderTextureFormat.RGHalf,
	            RenderTextureReadWrite.Default,
	            1,
	            enableRandomWrite);

            neighborMinDepthMaxCoCKernel.SetComputeBufferParam(cmdBuffer, Uniforms.FullPathTilesBuffer, _fullPathTilesBuffer);
            neighborMinDepthMaxCoCKernel.SetComputeBufferParam(cmdBuffer, Uniforms.FastPathTilesBuffer, _fastPathTilesBuffer);

            neighborMinDepthMaxCoCKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.NeighborMinDepthMaxCoCTexture));

            neighborMinDepthMaxCoCKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.MinMaxDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.MinMaxDepthMaxCoCTexture));

            neighborMinDepthMaxCoCKernel.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);

            cmdBuffer.SetComputeVectorParam(neighborMinDepthMaxCoCKernel.ComputeShader, Uniforms.TexelSize,
	            TextureHelper.GetTextureTexelSize(tileMaxWidth, tileMaxHeight));

            neighborMinDepthMaxCoCKernel.SetComputeBufferParam(cmdBuffer,
	            Uniforms.IndirectArgsBuffer,
	            _indirectArgsBuffer);

            // One thread per tile, for example a 60x34 grid for a 1920x1080 input.
            neighborMinDepthMaxCoCKernel.CeilDispatch(cmdBuffer, COCTileW, COCTileH, 1);

            // The per-tile summary is read only by the neighbor pass, so it can be released as
            // soon as that dispatch is recorded.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.MinMaxDepthMaxCoCTexture);

            cmdBuffer.EndSample("Compute Neighbor Min Depth Max CoC");

            cmdBuffer.BeginSample("Prepare");

            // Both prepare outputs use the working resolution. The presort texture is used only by
            // the full-path bokeh pass and is released right after it.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.PresortTexture,
	            width,
	            height,
	            0,
	            FilterMode.Bilinear,
	            RenderTextureFormat.RGB111110Float,
	            RenderTextureReadWrite.Default,
	            1,
	            enableRandomWrite);

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.FilteredColorTexture,
	            width, height,
	            0,
	            FilterMode.Point,
	            pingPongTexFormat,
	            RenderTextureReadWrite.Default,
	            1,
	            enableRandomWrite);

            _prepareKernel.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);
            _prepareKernel.SetComputeBufferParam(cmdBuffer, Uniforms.KernelProperty, _prefilterKernelBuffer);

            // Same ring-to-size rule as UpdateMaterialProperties. For example, 3 rings gives
            // (3+1)*2-1 = 7 samples per side.
            var mainFilterKernelA = ((_quality.SamplesRings + 1) * 2) - 1;
            cmdBuffer.SetComputeIntParam(_prepareComputeShader, Uniforms.MainFilterKernelSqrtSize, mainFilterKernelA);

            _prepareKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTexture, depth.RenderTargetID);
            _prepareKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexture, input.RenderTargetID);

            _prepareKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.FilteredColorTexture,
	            new RenderTargetIdentifier(Uniforms.FilteredColorTexture));

            _prepareKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.NeighborMinDepthMaxCoCTexture));

            _prepareKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.PresortTexture,
	            new RenderTargetIdentifier(Uniforms.PresortTexture));

            cmdBuffer.SetComputeVectorParam(_prepareKernel.ComputeShader,
	            Uniforms.TexelSize,
	            TextureHelper.GetTextureTexelSize(width, height));

            cmdBuffer.SetComputeIntParam(_prepareKernel.ComputeShader, Uniforms.Downsample, downsample);

            // One thread per working-resolution pixel.
            _prepareKernel.CeilDispatch(cmdBuffer, width, height, 1);

            cmdBuffer.EndSample("Prepare");

            cmdBuffer.BeginSample("Bokeh");

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.BokehOutputTexture,
	            width, height,
	            0,
	            FilterMode.Bilinear,
	            firstCOCTexFormat,
	            RenderTextureReadWrite.Default,
	            1,
	            enableRandomWrite);

            // Cleared to transparent black with a color-only clear, so texels the two indirect
            // passes leave untouched read as zero rather than leftover pool contents.
            cmdBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.BokehOutputTexture));
            cmdBuffer.ClearRenderTarget(false, true, Color.clear);
            cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize(width, height));
            cmdBuffer.BeginSample("Color & Data Loop");

            // Picks the full- or half-resolution variant from the same Resolution setting that
            // produced downsample, so it must agree with the working texture size.
            var applyBokeh = _quality.Resolution == DepthOfFieldQuality.DepthOfFieldResolution.Full
                ? _computeKernels[(int)Kernel.ApplyBokehFullRes]
                : _computeKernels[(int)Kernel.ApplyBokehHalfRes];

            applyBokeh.SetComputeBufferParam(cmdBuffer, Uniforms.FullPathTilesBuffer, _fullPathTilesBuffer);
            applyBokeh.SetComputeBufferParam(cmdBuffer, Uniforms.KernelProperty, _bokehKernelBuffer);

            applyBokeh.SetComputeTextureParam(cmdBuffer,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.NeighborMinDepthMaxCoCTexture));

            // The bokeh passes read the prefiltered working-resolution color, not the original
            // input, under the _InputTexture name.
            applyBokeh.SetComputeTextureParam(cmdBuffer,
	            Uniforms.InputTexture,
	            new RenderTargetIdentifier(Uniforms.FilteredColorTexture));

            applyBokeh.SetComputeTextureParam(cmdBuffer, Uniforms.BokehOutputTexture, new RenderTargetIdentifier(Uniforms.BokehOutputTexture));
            applyBokeh.SetComputeTextureParam(cmdBuffer, Uniforms.PresortTexture, new RenderTargetIdentifier(Uniforms.PresortTexture));
            applyBokeh.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);
            // Group counts come from the first argument set at byte offset 0.
            applyBokeh.DispatchIndirect(cmdBuffer, _indirectArgsBuffer, 0);

            // No later pass binds the presort texture.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.PresortTexture);

            cmdBuffer.EndSample("Color & Data Loop");
            cmdBuffer.BeginSample("Color Only Loop");

            var applyBokehFastpath = _quality.Resolution == DepthOfFieldQuality.DepthOfFieldResolution.Full
                ? _computeKernels[(int)Kernel.ApplyBokehFastFullRes]
                : _computeKernels[(int)Kernel.ApplyBokehFastHalfRes];

            applyBokehFastpath.SetComputeBufferParam(cmdBuffer, Uniforms.FastPathTilesBuffer, _fastPathTilesBuffer);
            applyBokehFastpath.SetComputeBufferParam(cmdBuffer, Uniforms.KernelProperty, _bokehKernelBuffer);

            applyBokehFastpath.SetComputeTextureParam(cmdBuffer,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.NeighborMinDepthMaxCoCTexture));

            applyBokehFastpath.SetComputeTextureParam(cmdBuffer,
	            Uniforms.InputTexture,
	            new RenderTargetIdentifier(Uniforms.FilteredColorTexture));

            applyBokehFastpath.SetComputeTextureParam(cmdBuffer,
	            Uniforms.BokehOutputTexture,
	            new RenderTargetIdentifier(Uniforms.BokehOutputTexture));

            applyBokehFastpath.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);
            // Byte offset 12 skips the first three uints and reads the second argument set.
            applyBokehFastpath.DispatchIndirect(cmdBuffer, _indirectArgsBuffer, 12);

            // The filtered color has no readers after the fast path, so it is freed before the
            // median filter and combine passes.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.FilteredColorTexture);

            cmdBuffer.EndSample("Color Only Loop");
            cmdBuffer.EndSample("Bokeh");

            var bokehTexture = Uniforms.BokehOutputTexture;

            // When enabled, the median filter writes a second texture, and bokehTexture is
            // switched to it. The combine pass and the final release then use whichever texture
            // holds the finished blur.
            if (_quality.MedianFilter)
            {
	            cmdBuffer.BeginSample("Median Filter");
                ComputeKernel medianFilter = _computeKernels[(int)Kernel.MedianFilter];

                RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
                    Identifier,
                    Uniforms.FloodfillOutputTexture,
                    width, height,
                    0,
                    FilterMode.Bilinear,
                    firstCOCTexFormat,
                    RenderTextureReadWrite.Default,
                    1,
                    enableRandomWrite);

                // The kernel reads the bokeh result as its input and writes the new texture
                // through the _BokehOutputTexture name. That is why the binding names look
                // swapped.
                medianFilter.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexture, new RenderTargetIdentifier(Uniforms.BokehOutputTexture));
                medianFilter.SetComputeTextureParam(cmdBuffer, Uniforms.BokehOutputTexture, new RenderTargetIdentifier(Uniforms.FloodfillOutputTexture));
                cmdBuffer.SetComputeVectorParam(medianFilter.ComputeShader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize(width, height));
                medianFilter.CeilDispatch(cmdBuffer, width, height, 1);

                // The unfiltered bokeh result is no longer needed once the filter has been
                // recorded.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
                    Identifier,
                    Uniforms.BokehOutputTexture);

                bokehTexture = Uniforms.FloodfillOutputTexture;
                cmdBuffer.EndSample("Median Filter");
            }

            // The final image matches the input's full size and color format, with random write
            // enabled because a compute kernel writes it.
            var finalTextureDescription = new RenderTextureDescriptor(tileMaxWidth, tileMaxHeight, input.Descriptor.colorFormat)
            {
                enableRandomWrite = enableRandomWrite
            };

            cmdBuffer.BeginSample("Combine");

            // Recomputes the auto-focus rectangle with the same formula as before, because the
            // combine shader is separate and does not see values set on _computeShader.
            if (autoFocus)
            {
                var hw = settings.autoFocusSize * 0.5f / moduleParams.camera.aspect;
                var hh = settings.autoFocusSize * 0.5f;
                var rect = new Vector4
                {
                    x = settings.autoFocusX - hw,
                    y = settings.autoFocusY - hh,
                    z = settings.autoFocusX + hw,
                    w = settings.autoFocusY + hh
                };

                cmdBuffer.SetComputeVectorParam(_combineKernel.ComputeShader, Uniforms.AutoFocusRectPropertyProperty, rect);
            }

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.FinalTexture,
	            finalTextureDescription, false, FilterMode.Trilinear);

            _combineKernel.SetComputeBufferParam(cmdBuffer, Uniforms.DepthOfFieldDataProperty, dofData);
            _combineKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTexture, input.RenderTargetID);
            _combineKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthTexture, depth.RenderTargetID);

            _combineKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.BokehOutputTexture,
	            new RenderTargetIdentifier(bokehTexture));

            _combineKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.NeighborMinDepthMaxCoCTexture,
	            new RenderTargetIdentifier(Uniforms.NeighborMinDepthMaxCoCTexture));

            _combineKernel.SetComputeTextureParam(cmdBuffer,
	            Uniforms.FinalTexture,
	            new RenderTargetIdentifier(Uniforms.FinalTexture));

            cmdBuffer.SetComputeVectorParam(_combineKernel.ComputeShader, Uniforms.TexelSize, TextureHelper.GetTextureTexelSize(tileMaxWidth, tileMaxHeight));

            cmdBuffer.SetComputeIntParam(_combineKernel.ComputeShader, Uniforms.Downsample, downsample);

            // One thread per full-resolution pixel.
            _combineKernel.CeilDispatch(cmdBuffer, tileMaxWidth, tileMaxHeight, 1);

            // The bokeh source and the neighbor tile texture are freed here. The final texture is
            // deliberately not released, because it is handed to the next module as the output.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
                Identifier,
                bokehTexture);

            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer,
	            Identifier,
	            Uniforms.NeighborMinDepthMaxCoCTexture);

            cmdBuffer.EndSample("Combine");

            DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

            // The output references the temporary texture by property ID. Downstream modules see
            // it through this descriptor and the same command buffer data.
            var renderTextureData = new RenderTextureData(Uniforms.FinalTexture, finalTextureDescription, false);

            outputs[0] = CreateData(in moduleParams, renderTextureData, commandBufferData);

            return true;
        }

        /// <summary>
        /// Ensures both tile buffers hold one uint per tile. They grow when the tile count rises,
        /// but are never shrunk. For example, going from 60x34 (2040) to 40x23 (920) tiles keeps
        /// the 2040-entry buffers.
        /// </summary>
        private void UpdateTilesClassificationBuffers(CommandBuffer cmdBuffer, int tileMaxWidth, int tileMaxHeight)
        {
	        // Disposing before replacing avoids leaking the smaller buffer.
	        if(_fullPathTilesBuffer == null || _fullPathTilesBuffer.count < tileMaxWidth * tileMaxHeight)
	        {
		        _fullPathTilesBuffer?.Dispose();
		        _fullPathTilesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tileMaxWidth * tileMaxHeight, sizeof(uint));
		        _fullPathTilesBuffer.name = "_fullPathTilesBuffer";
	        }

	        if(_fastPathTilesBuffer == null || _fastPathTilesBuffer.count < tileMaxWidth * tileMaxHeight)
	        {
		        _fastPathTilesBuffer?.Dispose();
		        _fastPathTilesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tileMaxWidth * tileMaxHeight, sizeof(uint));
		        _fastPathTilesBuffer.name = "_fastPathTilesBuffer";
	        }
        }

        /// <summary>
        /// Sets the per-frame lens and kernel uniforms. The main bokeh offsets and sizes go to
        /// _computeShader, and the prefilter offsets and sizes go to _prepareComputeShader.
        /// </summary>
        private void UpdateMaterialProperties(CommandBuffer cmdBuffer, DepthOfFieldSettings.Parameters settings, DepthOfFieldQuality quality, DrasarioSRPCamera camera)
        {
	        cmdBuffer.SetComputeFloatParam(_computeShader,
		        Uniforms.FocalLengthProperty,
		        camera.Camera.focalLength);

            // Rings map to an odd number of samples per side: R rings gives 2R+1. For example, 3
            // rings gives 7 per side and 49 offsets.
            int kernelSize = ((quality.SamplesRings + 1) * 2) - 1;

            // Saved here because the first GenerateBokehKernel call overwrites the shared shape
            // fields.
            var previousShutterCount = _shutterCount;
            var previousBokehRotation = _bokehRotation;
            GenerateBokehKernel(cmdBuffer, settings, kernelSize, ref _bokehKernelData, ref _bokehKernelBuffer);

            cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.KernelSqrtSizeProperty, kernelSize);
            cmdBuffer.SetComputeIntParam(_computeShader, Uniforms.KernelSizeProperty, kernelSize * kernelSize);

            // The prefilter uses its own ring count but the same shutter count and rotation as the
            // main kernel.
            var prefilterKernelSize = ((quality.PrefilterSamplesRings + 1) * 2) - 1;
            _shutterCount = previousShutterCount;
            _bokehRotation = previousBokehRotation;
            GenerateBokehKernel(cmdBuffer, settings, prefilterKernelSize, ref _prefilterKernelData, ref _prefilterKernelBuffer);

            cmdBuffer.SetComputeIntParam(_prepareComputeShader, Uniforms.KernelSqrtSizeProperty, prefilterKernelSize);
            cmdBuffer.SetComputeIntParam(_prepareComputeShader, Uniforms.KernelSizeProperty, prefilterKernelSize * prefilterKernelSize);
        }

        /// <summary>
        /// Keeps a square grid of kernelSize by kernelSize sample offsets in data and buffer. Both
        /// are reallocated when the sample count changes. The offsets are rebuilt and uploaded
        /// through the command buffer only when needed.
        /// </summary>
        private void GenerateBokehKernel(CommandBuffer cmdBuffer, DepthOfFieldSettings.Parameters settings, int kernelSize, ref Vector2[] data, ref ComputeBuffer buffer)
        {
	        // For example, a kernelSize of 7 gives 49 offsets of two floats each.
	        var bufferCount = kernelSize * kernelSize;

            bool init = false;
            // A changed ring count alters the count, so both the GPU buffer and the CPU array are
            // recreated.
            if (buffer == null || buffer.count != bufferCount)
            {
                if (buffer != null)
                {
                    buffer.Dispose();
                }

                buffer = new ComputeBuffer(bufferCount, sizeof(float) * 2);
                buffer.name = "DoFKernelBuffer";
                data = new Vector2[bufferCount];
                init = true;
            }

            // The polygon shape is rebuilt only when the buffer is new or the shutter count or
            // rotation changed. _shutterCount and _bokehRotation are shared by both kernels, so
            // UpdateMaterialProperties restores the earlier values before the second call, which
            // then rebuilds its shape as well. _bokehRotation starts at -1 so that the
            // first call always differs.
            if (init || _shutterCount != settings.shutterCount || _bokehRotation != settings.bokehRotation)
            {
                _shutterCount = settings.shutterCount;
                _bokehRotation = settings.bokehRotation;

                // Grid positions are normalized to 0..1 by dividing by kernelSize - 1. With
                // kernelSize 7, x = 3 gives 0.5, the grid center, which maps to offset (0, 0).
                var kernelWidth = kernelSize - 1.0f;

                for (var y = 0; y < kernelSize; ++y)
                {
                    for (var x = 0; x < kernelSize; ++x)
                    {
                        // Row-major layout: index y * kernelSize + x.
                        data[y * kernelSize + x] = SquareToPolygonMapping(new Vector2(x / kernelWidth, y / kernelWidth), settings.shutterCount, settings.bokehRotation);
                    }
                }

                // The upload is recorded into the command buffer, so it lands before the
                // dispatches recorded after it in the same frame.
                cmdBuffer.SetBufferData(buffer, data);
            }
        }

        /// <summary>
        /// Maps a point of the unit square to an offset inside a unit disk. With three or more
        /// shutters, it maps to a regular polygon, rotated by the given angle in degrees.
        /// </summary>
        private static Vector2 SquareToPolygonMapping(Vector2 uv, int shutterCount, float rotation)
        {
            // Concentric square to disk mapping
            var p = UnitSquareToUnitDiskPolar(uv);

            // Below three shutters, the shape stays a circle and the rotation is ignored.
            if (shutterCount >= 3)
            {
                // The floor term finds the nearest edge-center angle, a multiple of 2π/n, and
                // scales the radius by cos(π/n) divided by the cosine of the offset from it. For n
                // = 6 at angle 0, the factor is cos(30°) ≈ 0.866, the edge midpoint. At 30°, the
                // offset is also 30°, so the factor is 1 and the corner stays on the unit circle.
                p.x *= Mathf.Cos(Mathf.PI / shutterCount) / Mathf.Cos(p.y - (2.0f * Mathf.PI / shutterCount) * Mathf.Floor((shutterCount * p.y + Mathf.PI) / 2.0f / Mathf.PI));
                p.y += rotation * Mathf.Deg2Rad;
            }
            // Converts the polar result (radius, angle) back to a Cartesian offset.
            return new Vector2(p.x * Mathf.Cos(p.y), p.x * Mathf.Sin(p.y));
        }

        /// <summary>
        /// Returns polar coordinates as (radius, angle in radians). Each square ring maps to a
        /// circle of the same radius.
        /// </summary>
        private static Vector2 UnitSquareToUnitDiskPolar(Vector2 uv)
        {
            // Moves uv from 0..1 to -1..1, so the square's center becomes the origin.
            var offset = new Vector2(2f * uv.x - 1, 2f * uv.y - 1);
            float r;
            float phi;

            // The dominant axis supplies the radius, and the other axis spreads the angle across a
            // quarter turn. For example, (1, 0) gives radius 1 at angle 0, and the corner (1, 1)
            // takes the else branch, giving about π/4.
            if (Mathf.Abs(offset.x) > Mathf.Abs(offset.y))
            {
                r = offset.x;
                // The 1e-6 keeps the division finite at the center, where both coordinates are 0
                // and the angle term becomes 0.
                phi = (offset.y / (offset.x + 1e-6f)) * (Mathf.PI / 4f);
            }
            else
            {
                r = offset.y;
                phi = (Mathf.PI / 2f) - (offset.x / (offset.y + 1e-6f)) * (Mathf.PI / 4f);
            }

            // A negative dominant coordinate is flipped to a positive radius, with the angle
            // turned by π. For example, (-1, 0) becomes radius 1 at angle π.
            if (r < 0)
            {
                r *= -1f;
                phi += Mathf.PI;
            }

            return new Vector2(r, phi);
        }

        /// <summary>
        /// Passes the color input straight through as the output, with no work recorded and no
        /// textures allocated.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context,
	        in CommandBufferDataPool commandBufferDataPool,
	        ref GraphicsModuleParams moduleParams,
	        GraphicsData[] inputs,
	        ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        /// <summary>
        /// The order defines the inputs array seen by ExecuteInternal: [0] is the color texture,
        /// [1] the depth texture and [2] the command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// One output, the depth-of-field result or the preserved input when bypassed.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
    }
}
