/*
 * Applies a tile-based motion blur to a color buffer on the GPU, using motion vectors and depth,
 * as a graphics module that declares four inputs and one output. Creation builds five compute
 * kernels, an indirect-argument buffer and quality keywords, and keeps the quality settings
 * current through a change event. Each execute records five steps in order: pack velocity and
 * depth into one full-resolution texture, reduce it to per-tile maxima, take neighbor maxima while
 * sorting tiles into two lists, then run two indirect blur dispatches that both write one
 * reconstructed texture. Temporary textures are claimed and released under this module's
 * identifier, while the tile lists and argument buffer persist across frames until destroy. When
 * blur is disabled or not allowed, the color input is passed through unchanged.
 */
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
   public class MotionBlurPostProcessModule : IGraphicsModule
   {
      private static readonly string DefaultComputeShaderName = "MotionBlur";

      /// <summary>
      /// Key under which every temporary render texture of this module is requested and released.
      /// </summary>
      public static readonly string Identifier = "PostProcess/MotionBlur";

      /// <summary>
      /// Shader property IDs resolved once through Shader.PropertyToID, so the per-frame binding
      /// calls pass integers instead of hashing strings.
      /// </summary>
      static class Uniforms
      {
         // Pack velocity and depth
         internal static readonly int HalfSpreadScaleProperty = Shader.PropertyToID("_HalfSpreadScale");

         internal static readonly int SourceBufferProperty = Shader.PropertyToID("_SourceBuffer");
         internal static readonly int DepthBufferProperty = Shader.PropertyToID("_DepthBuffer");
         internal static readonly int MotionVectorsBufferProperty = Shader.PropertyToID("_MotionVectorsBuffer");
         internal static readonly int LowResInputScaleTexelSizeProperty = Shader.PropertyToID("_LowResInputScale");

         internal static readonly int TexelSizeProperty = Shader.PropertyToID("_TexelSize");

         /// <summary>
         /// The packed velocity/depth texture is written by the pack kernel under the output name
         /// and read by the tile-max and blur kernels under the input name, all pointing at this
         /// one temporary ID.
         /// </summary>
         internal static readonly int VelocityDepthBufferProperty = Shader.PropertyToID("_VelocityDepthBuffer");
         internal static readonly int InputVelocityDepthBufferProperty = Shader.PropertyToID("_InputVelocityDepthBuffer");
         internal static readonly int OutputVelocityDepthBufferProperty = Shader.PropertyToID("_OutputVelocityDepthBuffer");

         internal static readonly int TileMaxBufferProperty = Shader.PropertyToID("_TileMaxBuffer");
         internal static readonly int InputTileMaxBufferProperty = Shader.PropertyToID("_InputTileMaxBuffer");
         internal static readonly int OutputTileMaxBufferProperty = Shader.PropertyToID("_OutputTileMaxBuffer");

         /// <summary>
         /// Two tile lists written by the neighbor-max kernel and read, one each, by the full and
         /// fast blur kernels.
         /// </summary>
         internal static readonly int InputFullPathTilesBuffer = Shader.PropertyToID("_InputFullPathTilesBuffer");
         internal static readonly int InputFastPathTilesBuffer = Shader.PropertyToID("_InputFastPathTilesBuffer");
         internal static readonly int OutputFullPathTilesBuffer = Shader.PropertyToID("_OutputFullPathTilesBuffer");
         internal static readonly int OutputFastPathTilesBuffer = Shader.PropertyToID("_OutputFastPathTilesBuffer");

         internal static readonly int NeighborMaxBufferProperty = Shader.PropertyToID("_NeighborMaxBuffer");
         internal static readonly int InputNeighborMaxBufferProperty = Shader.PropertyToID("_InputNeighborMaxBuffer");
         internal static readonly int OutputNeighborMaxBufferProperty = Shader.PropertyToID("_OutputNeighborMaxBuffer");

         internal static readonly int ReconstructedRenderTargetProperty = Shader.PropertyToID("_ReconstructedBuffer");
         internal static readonly int OutputReconstructedRenderTargetProperty = Shader.PropertyToID("_OutputReconstructedBuffer");

         // Blur main pass
         internal static readonly int IndirectArgsBufferProperty = Shader.PropertyToID("_IndirectArgsBuffer");
      }

      public static class Keywords
      {
         public static readonly string QualityPresetHigh = "DRASARIO_MOTIONBLUR_QUALITYPRESET_HIGH";
         public static readonly string QualityPresetMedium = "DRASARIO_MOTIONBLUR_QUALITYPRESET_MEDIUM";
         public static readonly string QualityPresetLow = "DRASARIO_MOTIONBLUR_QUALITYPRESET_LOW";
      }

      /// <summary>
      /// Keyword handles bound to this module's compute shader, built in CreateInternal from the
      /// names in Keywords and toggled on every execute.
      /// </summary>
      struct LocalKeywords
      {
         internal LocalKeyword QualityPresetHigh;
         internal LocalKeyword QualityPresetMedium;
         internal LocalKeyword QualityPresetLow;
      }

      [SerializeField]
      private ComputeShader _computeShader = default;
      private ComputeKernel _packVelocityDepthKernel;
      private ComputeKernel _tileMaxKernel;
      private ComputeKernel _neighborMaxKernel;
      private ComputeKernel _blurFullKernel;
      private ComputeKernel _blurFastKernel;
      /// <summary>
      /// Holds two dispatch triples read by DispatchIndirect: the one at offset 0 drives the full
      /// blur, the one at 12 bytes drives the fast blur.
      /// </summary>
      private GraphicsBuffer _indirectArgsBuffer;
      private GraphicsBuffer _fullPathTilesBuffer;
      private GraphicsBuffer _fastPathTilesBuffer;

      private MotionBlurQuality _quality;
      /// <summary>
      /// CPU copy of the indirect arguments; only the z entries at indices 2 and 5 are rewritten,
      /// and the whole array is uploaded every frame.
      /// </summary>
      private uint[] _indirectArgsCache;

      private LocalKeywords _localKeywords;

      private DrasarioSRPProfileMarker _marker;

      MotionBlurPostProcessModule() : base(4, 1) {}

      /// <summary>
      /// Readiness depends on the five kernels and the profiler marker only; the buffers are not
      /// checked, and the tile lists are allocated lazily during execute.
      /// </summary>
      public override bool IsCreated()
      {
         if (!ComputeKernel.IsValid(in _packVelocityDepthKernel) ||
             !ComputeKernel.IsValid(in _tileMaxKernel) ||
             !ComputeKernel.IsValid(in _neighborMaxKernel) ||
             !ComputeKernel.IsValid(in _blurFullKernel) ||
             !ComputeKernel.IsValid(in _blurFastKernel) ||
             !DrasarioSRPProfileMarker.IsValid(_marker))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Kernel lookups here can fail without failing creation, because this method returns true
      /// regardless; a missing kernel shows up through IsCreated instead.
      /// </summary>
      protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
      {
         _packVelocityDepthKernel = ComputeKernel.TryCreate(_computeShader, "PackVelocityDepthKernel");
         _tileMaxKernel = ComputeKernel.TryCreate(_computeShader, "TileMaxKernel");
         _neighborMaxKernel = ComputeKernel.TryCreate(_computeShader, "NeighborMaxKernel");
         _blurFullKernel = ComputeKernel.TryCreate(_computeShader, "BlurFullKernel");
         _blurFastKernel = ComputeKernel.TryCreate(_computeShader, "BlurFastKernel");

         // Each triple starts with x at 0 and y and z at 1, so a dispatch from it launches no
         // groups until x is written.
         _indirectArgsCache = new uint[]
         {
            0,1,1,
            0,1,1
         };
         _indirectArgsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 6, sizeof(uint));
         _indirectArgsBuffer.SetData(_indirectArgsCache);
         _indirectArgsBuffer.name = "_indirectArgsBuffer";

         _localKeywords = new LocalKeywords()
         {
            QualityPresetHigh = new LocalKeyword(_computeShader, Keywords.QualityPresetHigh),
            QualityPresetMedium = new LocalKeyword(_computeShader, Keywords.QualityPresetMedium),
            QualityPresetLow = new LocalKeyword(_computeShader, Keywords.QualityPresetLow)
         };

         DrasarioSRPProfileMarker.Create(ref _marker, MotionBlurPostProcessDebugger.MarkerName);

         // Subscribing and then calling once gives _quality a value at creation and keeps it
         // current afterwards.
         GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
         OnQualityChanged();

         return true;
      }

      protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
      {
         // Unsubscribing first means a later quality change cannot refill _quality after it is
         // cleared.
         GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
         _quality = null;
         
         DrasarioSRPProfileMarker.Destroy(ref _marker);

         ComputeKernel.Dispose(ref _packVelocityDepthKernel);
         ComputeKernel.Dispose(ref _tileMaxKernel);
         ComputeKernel.Dispose(ref _neighborMaxKernel);
         ComputeKernel.Dispose(ref _blurFullKernel);
         ComputeKernel.Dispose(ref _blurFastKernel);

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

         _indirectArgsCache = null;
      }

      private void OnQualityChanged()
      {
         _quality = GraphicsQuality.GetQuality<MotionBlurQuality>(null, true);
      }

      /// <summary>
      /// Inputs are color, motion vectors, depth and command buffer, in the order declared by
      /// GetInputTypesInternal; on success output 0 is the reconstructed texture.
      /// </summary>
      protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
      {
         RenderTextureData colorBuffer = GetData<RenderTextureData>(moduleParams, inputs[0]);
         RenderTextureData motionBuffer = GetData<RenderTextureData>(moduleParams, inputs[1]);
         RenderTextureData depthBuffer = GetData<RenderTextureData>(moduleParams, inputs[2]);;
         // A missing color buffer, or one using dynamic scale, fails the module rather than
         // bypassing it; this test runs before the bypass test, so it applies even when blur is
         // off.
         if (!colorBuffer.IsValid || colorBuffer.Descriptor.useDynamicScale)
         {
            return false;
         }

         // Blur is skipped and the color passed through when no quality is loaded, blur is
         // disabled, the camera forbids post-processing or lacks always-refresh, or accumulation
         // is on. Motion and depth are validated only after this, so bypass works without them.
         if (_quality == null ||
            !_quality.Enabled ||
            !moduleParams.srpCamera.IsPostProcessingAllowed() ||
            !GraphicsHelper.IsCameraAlwaysRefreshEnabled(moduleParams.camera) ||
            moduleParams.srpCamera.AccumulationEnabled)
         {
            return ByPassInternal(ref context, commandBufferDataPool, ref moduleParams, inputs, ref outputs);
         }
         
         if (!motionBuffer.IsValid || !depthBuffer.IsValid)
         {
            return false;
         }

         // Input 3 supplies the command buffer into which every pass below is recorded; a null
         // buffer fails the module.
         CommandBufferData commandBufferData = GetCommandBuffer(moduleParams, inputs[3]);
         CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, commandBufferData);
         if (cmdBuffer == null)
         {
            return false;
         }

         // shutter speed
         float shutterSpeed =
            _quality.UseCameraShutterSpeed ?
               (moduleParams.srpCamera.PhysicalCamera.shutterSpeed > 0 ? 1.0f / moduleParams.srpCamera.PhysicalCamera.shutterSpeed : 0.0f) :
               _quality.InvShutterSpeed;

         // strength
         float shutterAngle = Time.deltaTime * shutterSpeed;
         // With an inverse shutter speed of 50 and deltaTime 0.016, shutterAngle is 0.8 and
         // maxBlurPixels 0.625. An angle within 0.0001 of zero gives 0 instead of a huge value.
         // With UseCameraShutterSpeed, the rate is the reciprocal of the physical camera's shutter
         // speed, and a non-positive speed gives 0.
         float maxBlurPixels = Mathf.Abs(shutterAngle) > 0.0001f ? 0.5f / shutterAngle : 0.0f;

         // The color buffer's texel size feeds _HalfSpreadScale, whose z and w components are
         // scaled by maxBlurPixels, and is also bound whole as _TexelSize below.
         float4 texelSize = TextureHelper.GetTextureTexelSize(colorBuffer.Descriptor);

         cmdBuffer.SetComputeVectorParam(
            _computeShader,
            Uniforms.HalfSpreadScaleProperty,
            new Vector4(maxBlurPixels * texelSize.z, maxBlurPixels * texelSize.w, 0.0f, 0.0f)
         );

         // Is VR multi-pass enabled?
         int viewCount = (moduleParams.xrPass.enabled) ? moduleParams.xrPass.viewCount : 1;

         // Choose the right pass type using a keyword
         cmdBuffer.SetKeyword(_computeShader, ref _localKeywords.QualityPresetHigh, _quality.QualityPreset == MotionBlurQuality.MotionBlurQualityPreset.High);
         // Each keyword is switched on only when the preset equals it, so at most one of them is
         // enabled at a time.
         cmdBuffer.SetKeyword(_computeShader, ref _localKeywords.QualityPresetMedium, _quality.QualityPreset == MotionBlurQuality.MotionBlurQualityPreset.Medium);
         cmdBuffer.SetKeyword(_computeShader, ref _localKeywords.QualityPresetLow, _quality.QualityPreset == MotionBlurQuality.MotionBlurQualityPreset.Low);

         // The marker brackets every pass recorded below and is closed just before the output is
         // created.
         DrasarioSRPProfileMarker.Begin(ref _marker, cmdBuffer);

         cmdBuffer.SetComputeVectorParam(_computeShader, Uniforms.TexelSizeProperty, TextureHelper.GetTextureTexelSize(colorBuffer.Descriptor));
         cmdBuffer.BeginSample("Pack velocity and depth");

         _packVelocityDepthKernel.SetComputeTextureParam(cmdBuffer, Uniforms.MotionVectorsBufferProperty, motionBuffer.RenderTargetID);
         _packVelocityDepthKernel.SetComputeTextureParam(cmdBuffer, Uniforms.DepthBufferProperty, depthBuffer.RenderTargetID);

         // Writable texture at the color buffer's size; under XR its dimension, slice count and VR
         // usage follow the XR render target.
         var velocityDepthBufferDesc = new RenderTextureDescriptor(colorBuffer.Descriptor.width, colorBuffer.Descriptor.height, RenderTextureFormat.RGB111110Float)
         {
            enableRandomWrite = true,
            dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
            volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
            vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None
         };

         RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.VelocityDepthBufferProperty, velocityDepthBufferDesc);
         // A depth slice of -1 binds every slice of the texture rather than a single one.
         _packVelocityDepthKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputVelocityDepthBufferProperty, new RenderTargetIdentifier(Uniforms.VelocityDepthBufferProperty, 0, CubemapFace.Unknown, -1));

         // Ratio of the motion buffer's dynamically scaled size to the full size, e.g. a 1920-wide
         // buffer scaled to 960 gives 0.5.
         var drsSize = DynamicResolutionScaler.GetDRSSize(motionBuffer.Descriptor.width, motionBuffer.Descriptor.height, motionBuffer.Descriptor.useDynamicScale);
         cmdBuffer.SetComputeVectorParam(
            _computeShader,
            Uniforms.LowResInputScaleTexelSizeProperty,
            new Vector4((float)drsSize.x / (float)velocityDepthBufferDesc.width, (float)drsSize.y / (float)velocityDepthBufferDesc.height, 0.0f, 0.0f)
         );

         // viewCount is passed as the third dispatch dimension, as in the tile-max pass.
         _packVelocityDepthKernel.CeilDispatch(cmdBuffer, colorBuffer.Descriptor.width, colorBuffer.Descriptor.height, viewCount);

         cmdBuffer.EndSample("Pack velocity and depth");

         // Tile size comes from _blurFullKernel.X; with 16 a 1920x1080 image gives 120 by 68
         // tiles, since 1080/16 = 67.5 rounds up and partial edge tiles still count.
         int tileSize = _blurFullKernel.X;

         int tileMaxWidth = Mathf.CeilToInt(colorBuffer.Descriptor.width / (float)tileSize);
         int tileMaxHeight = Mathf.CeilToInt(colorBuffer.Descriptor.height / (float)tileSize);

         // generate tilemax
         cmdBuffer.BeginSample("Generate Tile Max");

         // One half-float texel per tile, using the same XR layout rules as the velocity/depth
         // texture.
         RenderTextureDescriptor tileMaxBufferDesc = new RenderTextureDescriptor(tileMaxWidth, tileMaxHeight, RenderTextureFormat.ARGBHalf)
         {
            enableRandomWrite = true,
            dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
            volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
            vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None
         };
         RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.TileMaxBufferProperty, tileMaxBufferDesc);

         _tileMaxKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputVelocityDepthBufferProperty, new RenderTargetIdentifier(Uniforms.VelocityDepthBufferProperty));
         _tileMaxKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputTileMaxBufferProperty, new RenderTargetIdentifier(Uniforms.TileMaxBufferProperty, 0, CubemapFace.Unknown, -1));
         _tileMaxKernel.Dispatch(cmdBuffer, tileMaxWidth, tileMaxHeight, viewCount);
         cmdBuffer.EndSample("Generate Tile Max");

         cmdBuffer.BeginSample("Generate Neighbor Max");

         // Grows the tile lists, when needed, to one entry per tile before the neighbor-max kernel
         // binds them.
         UpdateTilesClassificationBuffers(cmdBuffer, tileMaxWidth, tileMaxHeight);

         // Only the z counts are refreshed with the view count. The cached x counts stay 0, so
         // each upload resets the GPU-side x entries before the neighbor-max kernel, which has
         // this buffer bound, runs.
         _indirectArgsCache[2] = (uint)viewCount;
         _indirectArgsCache[5] = (uint)viewCount;
         cmdBuffer.SetBufferData(_indirectArgsBuffer, _indirectArgsCache);

         // Neighbor max reuses the tile-max descriptor, so both share the same tile grid size.
         RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.NeighborMaxBufferProperty, tileMaxBufferDesc);

         _neighborMaxKernel.SetComputeBufferParam(cmdBuffer, Uniforms.OutputFullPathTilesBuffer, _fullPathTilesBuffer);
         _neighborMaxKernel.SetComputeBufferParam(cmdBuffer, Uniforms.OutputFastPathTilesBuffer, _fastPathTilesBuffer);
         _neighborMaxKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputTileMaxBufferProperty, new RenderTargetIdentifier(Uniforms.TileMaxBufferProperty, 0, CubemapFace.Unknown, -1));
         _neighborMaxKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputNeighborMaxBufferProperty, new RenderTargetIdentifier(Uniforms.NeighborMaxBufferProperty, 0, CubemapFace.Unknown, -1));
         _neighborMaxKernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsBufferProperty, _indirectArgsBuffer);
         // Unlike the other passes, this dispatch uses a z count of 1 rather than viewCount.
         _neighborMaxKernel.CeilDispatch(cmdBuffer, tileMaxWidth, tileMaxHeight, 1);

         // Tile max has no reader after the neighbor-max pass, so it is released here.
         RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.TileMaxBufferProperty);
         cmdBuffer.EndSample("Generate Neighbor Max");

         cmdBuffer.BeginSample("Resolve");

         // Copies the color buffer's descriptor with random write enabled. Unlike the other
         // temporaries, it is not released in this method, because it is handed on as output 0.
         var reconstructedDesc = colorBuffer.Descriptor;
         reconstructedDesc.enableRandomWrite = true;
         RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.ReconstructedRenderTargetProperty, reconstructedDesc);

         cmdBuffer.BeginSample("Color & Data Loop");

         _blurFullKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InputFullPathTilesBuffer, _fullPathTilesBuffer);
         _blurFullKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceBufferProperty, colorBuffer.RenderTargetID);
         _blurFullKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputVelocityDepthBufferProperty, new RenderTargetIdentifier(Uniforms.VelocityDepthBufferProperty, 0, CubemapFace.Unknown, -1));
         _blurFullKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputNeighborMaxBufferProperty, new RenderTargetIdentifier(Uniforms.NeighborMaxBufferProperty, 0, CubemapFace.Unknown, -1));
         _blurFullKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputReconstructedRenderTargetProperty, new RenderTargetIdentifier(Uniforms.ReconstructedRenderTargetProperty, 0, CubemapFace.Unknown, -1));
         // Group counts come from the first triple of the argument buffer rather than from the
         // CPU, so the dispatch size follows whatever the neighbor-max pass left there.
         _blurFullKernel.DispatchIndirect(cmdBuffer, _indirectArgsBuffer, 0);

         cmdBuffer.EndSample("Color & Data Loop");

         cmdBuffer.BeginSample("Color Only Loop");

         _blurFastKernel.SetComputeBufferParam(cmdBuffer, Uniforms.InputFastPathTilesBuffer, _fastPathTilesBuffer);
         _blurFastKernel.SetComputeTextureParam(cmdBuffer, Uniforms.SourceBufferProperty, colorBuffer.RenderTargetID);
         _blurFastKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputVelocityDepthBufferProperty, new RenderTargetIdentifier(Uniforms.VelocityDepthBufferProperty, 0, CubemapFace.Unknown, -1));
         _blurFastKernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputNeighborMaxBufferProperty, new RenderTargetIdentifier(Uniforms.NeighborMaxBufferProperty, 0, CubemapFace.Unknown, -1));
         _blurFastKernel.SetComputeTextureParam(cmdBuffer, Uniforms.OutputReconstructedRenderTargetProperty, new RenderTargetIdentifier(Uniforms.ReconstructedRenderTargetProperty, 0, CubemapFace.Unknown, -1));
         // The offset is 6 / 2 * 4 = 12 bytes, the start of the second triple; it tracks the cache
         // length, so both triples must stay the same size.
         _blurFastKernel.DispatchIndirect(cmdBuffer, _indirectArgsBuffer, (uint)_indirectArgsCache.Length / 2u * sizeof(uint));

         cmdBuffer.EndSample("Color Only Loop");

         // Both temporaries are released only after the two blur passes, their last readers, have
         // been recorded.
         RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.NeighborMaxBufferProperty);
         RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.VelocityDepthBufferProperty);
         cmdBuffer.EndSample("Resolve");

         DrasarioSRPProfileMarker.End(ref _marker, cmdBuffer);

         // The output wraps the reconstructed ID with the color buffer's descriptor and is tied to
         // the same command buffer data used for recording.
         RenderTextureData reconstructedData = new RenderTextureData(Uniforms.ReconstructedRenderTargetProperty, colorBuffer.Descriptor, false);
         outputs[0] = CreateData(moduleParams, reconstructedData, commandBufferData);

         return true;
      }

      /// <summary>
      /// Grow-only: each list is replaced only when it holds fewer than width × height entries.
      /// Going from 120x68 tiles (8160) to 80x45 (3600) keeps the larger buffers, so their count
      /// can exceed the current tile total.
      /// </summary>
      private void UpdateTilesClassificationBuffers(CommandBuffer cmdBuffer, int tileMaxWidth, int tileMaxHeight)
      {
         if (_fullPathTilesBuffer == null || _fullPathTilesBuffer.count < tileMaxWidth * tileMaxHeight)
         {
            _fullPathTilesBuffer?.Dispose();
            _fullPathTilesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tileMaxWidth * tileMaxHeight, sizeof(uint));
            _fullPathTilesBuffer.name = "_fullPathTilesBuffer";
         }
         if (_fastPathTilesBuffer == null || _fastPathTilesBuffer.count < tileMaxWidth * tileMaxHeight)
         {
            _fastPathTilesBuffer?.Dispose();
            _fastPathTilesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, tileMaxWidth * tileMaxHeight, sizeof(uint));
            _fastPathTilesBuffer.name = "_fastPathTilesBuffer";
         }
      }

      /// <summary>
      /// Pass-through: output 0 preserves the color input and always reports success.
      /// </summary>
      protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
      {
         outputs[0] = GraphicsData.Preserve(ref inputs[0]);
         return true;
      }

      /// <summary>
      /// The order here fixes the meaning of inputs[0] to inputs[3] in ExecuteInternal: color,
      /// motion vectors, depth, then the command buffer.
      /// </summary>
      protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
      {
         graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
         graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
         graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
         graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
      }

      /// <summary>
      /// A single render texture output, filled with either the reconstructed texture or the
      /// preserved color input.
      /// </summary>
      protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
      {
         graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
      }
   }
}
