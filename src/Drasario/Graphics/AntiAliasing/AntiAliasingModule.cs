/*
 * Runs the anti-aliasing stage of a render graph. It reads color, motion vectors, depth and four
 * extra G-buffer textures from an eight-slot input array, then picks a mode from the cached
 * AntiAliasingQuality. It hands the work to the MSAA, TAA, DLSS, XESS, FSR or Switch2DLSS helper
 * and fills three output slots: color, depth and motion vectors. When the mode is None, when
 * temporal AA is not allowed for the camera, or when a helper reports it skipped,
 * UpsampleIfRequired runs instead; it either passes each texture through or blits it up to the
 * post-AA resolution with this module's own shader passes. Quality objects are cached in
 * CreateInternal and refreshed by the GraphicsQuality change event, so creation must succeed
 * before ExecuteInternal or ByPassInternal can use them.
 */
using System.Runtime.CompilerServices;
using Drasario.Graphics.Quality;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics.AntiAliasing
{
    /// <summary>
    /// Graphics module whose constructor passes 8 and 3 to the base, matching the eight input
    /// descriptions and three output types declared at the end of the class.
    /// </summary>
    public class AntiAliasingModule : IGraphicsModule
    {
        #region Constants
        /// <summary>
        /// Shader property IDs are resolved once. The same ID serves both as a global texture name
        /// and as the name of a temporary render target; for example, _UpsampledColor is allocated
        /// and then referenced by RenderTextureData.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int ColorTexProperty = Shader.PropertyToID("_ColorTex");
            public static readonly int UpsampledColorProperty = Shader.PropertyToID("_UpsampledColor");
            public static readonly int DepthTexProperty = Shader.PropertyToID("_DepthTex");
            public static readonly int UpsampledDepthProperty = Shader.PropertyToID("_UpsampledDepth");
            public static readonly int ResolvedStencilTex = Shader.PropertyToID("_ResolvedStencilTex");
            public static readonly int StencilRef = Shader.PropertyToID("_StencilRef");
            public static readonly int UpsampledMotionVectorsProperty = Shader.PropertyToID("_UpsampledMotionVectors");
        }
        
        /// <summary>
        /// Pass indices into the material built from _shader. Each index must match the pass order
        /// in that shader, because DrawMesh selects passes by number.
        /// </summary>
        private static class Passes
        {
            public static readonly int UpsampleColor = 0;
            public static readonly int UpsampleDepth = 1;
            public static readonly int ClearStencil = 2;
            public static readonly int ClearStencilColor = 3;
            public static readonly int ExtractStencil = 4;
            public static readonly int WriteStencil = 5;
            public static readonly int UpsampleMotionVectors = 6;
        }
        
        /// <summary>
        /// Owner tag given to RenderTextureAllocator for every temporary render target this module
        /// gets or releases.
        /// </summary>
        private static readonly string Identifier = "AntiAliasing";
        #endregion Constants

        #region Properties
        [SerializeField] private Shader _shader;
        /// <summary>
        /// Number of stencil reference values to carry through depth upsampling. When it is greater
        /// than zero, UpsampleDepth clears stencil first and ResolveStencil loops once per value,
        /// from 1 to this count.
        /// </summary>
        [SerializeField] private int _usedStencilValuesCount;
        [SerializeField] private MSAA.Data _msaa;
        [SerializeField] private TAA.Data _taa;
        [SerializeField] private DLSS.Data _dlss;
        [SerializeField] private XESS.Data _xess;
        [SerializeField] private FSR.Data _fsr;
        [SerializeField] private Switch2DLSS.Data _sw2Dlss;
        /// <summary>
        /// When false, the depth input is forwarded to outputs[1] unchanged even if it is smaller
        /// than the post-AA resolution.
        /// </summary>
        [SerializeField] private bool _upsampleDepth = true;
        /// <summary>
        /// When false, the motion-vector input is forwarded to outputs[2] unchanged even if it is
        /// smaller than the post-AA resolution.
        /// </summary>
        [SerializeField] private bool _upsampleMotionVectors = true;
        #endregion Properties

        #region Members
        private Material _material;
        /// <summary>
        /// Quality caches filled by OnQualityChanged and cleared in DestroyInternal.
        /// ExecuteInternal dereferences them without null checks.
        /// </summary>
        private AntiAliasingQuality _quality;
        private ResolutionScalingQuality _scalingQuality;
        private PartitioningQuality _partitioningQuality;
        #endregion Members

        /// <summary>
        /// Private, so instances are not built with new from outside this class.
        /// </summary>
        private AntiAliasingModule() : base(8, 3)
        {
        }
        
        #region IGraphicsModule implementation
        /// <summary>
        /// Reports creation as complete only if the profiler marker, the material and the MSAA,
        /// TAA, DLSS, XESS and FSR data are all valid.
        /// </summary>
        public override bool IsCreated()
        {
            return DrasarioSRPProfileMarker.IsValid(_marker) &&
                   _material != null &&
                   MSAA.IsValid(_msaa) &&
                   TAA.IsValid(_taa) &&
                   DLSS.IsValid(_dlss) &&
                   XESS.IsValid(_xess) &&
                   FSR.IsValid(_fsr);
        }
        
        private DrasarioSRPProfileMarker _marker;

        /// <summary>
        /// Fails early without a shader. Otherwise it builds the material and marker, then creates
        /// each technique in turn and returns false at the first one that fails, leaving the ones
        /// already created in place.
        /// </summary>
        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_shader == null)
            {
                return false;
            }
            
            _material = new Material(_shader);

            DrasarioSRPProfileMarker.Create(ref _marker, AntiAliasingDebugger.MarkerName);
            
            if (!MSAA.Create(ref _msaa)) return false;
            if (!TAA.Create(ref _taa)) return false;
            if (!DLSS.Create(ref _dlss)) return false;
            if (!XESS.Create(ref _xess)) return false;
            if (!Switch2DLSS.Create(ref _sw2Dlss)) return false;
            if (!FSR.Create(ref _fsr)) return false;
            
            // Subscribing only after every technique is created means a failed creation leaves no
            // event handler behind. The immediate call fills the quality caches before the first
            // execute.
            GraphicsQuality.qualityChangedEventHandlers += OnQualityChanged;
            OnQualityChanged();

            return true;
        }

        /// <summary>
        /// Unsubscribes before clearing the caches, so no later quality change can refill them on a
        /// destroyed module.
        /// </summary>
        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            GraphicsQuality.qualityChangedEventHandlers -= OnQualityChanged;
            _quality = null;
            _scalingQuality = null;
            _partitioningQuality = null;

            GraphicsHelper.DisposeMaterial(ref _material);
            DrasarioSRPProfileMarker.Destroy(ref _marker);
            MSAA.Destroy(ref _msaa);
            TAA.Destroy(ref _taa);
            DLSS.Destroy(ref _dlss);
            XESS.Destroy(ref _xess);
            FSR.Destroy(ref _fsr);
            Switch2DLSS.Destroy(ref _sw2Dlss);
        }

        /// <summary>
        /// Re-reads all three quality settings together, so mode, resolution scaling and
        /// partitioning stay consistent after any quality change.
        /// </summary>
        private void OnQualityChanged()
        {
            _quality = GraphicsQuality.GetQuality<AntiAliasingQuality>();
            _scalingQuality = GraphicsQuality.GetQuality<ResolutionScalingQuality>();
            _partitioningQuality = GraphicsQuality.GetQuality<PartitioningQuality>();
        }

        /// <summary>
        /// Main path. It resolves inputs, computes the post-AA size, dispatches on the AA mode and
        /// writes outputs, falling back to plain upsampling when the chosen technique is skipped.
        /// The profiler marker wraps everything recorded after the command buffer is obtained.
        /// </summary>
        protected override unsafe bool ExecuteInternal(
            ref ScriptableRenderContext context,
            ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            // Slot 7 carries the command buffer, matching the last entry in GetInputTypesInternal.
            // Without it nothing can be recorded, so the method returns false before beginning the
            // marker.
            CommandBufferData cmdBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[7]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            GraphicsModuleDebugger<AntiAliasingDebugger>.IsEnabled();
            
            DrasarioSRPProfileMarker.Begin(ref _marker,cmdBuffer);
            
            bool result = false;
            
            #region Input

            // An empty input slot becomes RenderTextureData.Invalid rather than throwing. The
            // helpers and upsample methods then test IsValid to decide whether that texture takes
            // part.
            RenderTextureData colorRenderTexture =
                inputs[0].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[0]) : RenderTextureData.Invalid;
            RenderTextureData motionVectors =
                inputs[1].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[1]) : RenderTextureData.Invalid;
            RenderTextureData depthRenderTexture =
                inputs[2].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[2]) : RenderTextureData.Invalid;
            RenderTextureData albedoRT =
                inputs[3].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[3]) : RenderTextureData.Invalid;
            RenderTextureData specularAlbedoRT = 
                inputs[4].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[4]) : RenderTextureData.Invalid;
            RenderTextureData normalRoughnessRT =
                inputs[5].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[5]) : RenderTextureData.Invalid;
            RenderTextureData specularHitDistanceRT = 
                inputs[6].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[6]) : RenderTextureData.Invalid;
            #endregion
            
            // Get the selected anti-aliasing mode
            _quality.GetSupportedMode(out AntiAliasingQuality.AntiAliasingMode aaMode, out AntiAliasingQuality.TAAQualityMode taaMode);

            int postAAWidth, postAAHeight;
            bool xrPassEnabled;
            
            // Computes the target width and height after AA with a scale of 1.0. It also reports
            // whether an XR pass is active, and that flag decides the texture dimension of every
            // render target allocated below.
            RenderTextureResolutionHandler.GetPostAAResolution(_scalingQuality,
                moduleParams.xrPass, moduleParams.camera,
                1.0f, out xrPassEnabled, out postAAWidth, out postAAHeight);

            // Tile clustering needs its global parameters at the post-AA size, and this happens
            // whether or not any AA technique actually runs.
            if (_partitioningQuality.Mode == PartitioningQuality.PartitioningMode.TileClustering)
            {
                TileClusteringModule.ApplyPostAntiAliasingGlobalParameters(cmdBuffer, postAAWidth, postAAHeight);
            }

            bool componentSkipped = false;
            // With no AA selected, componentSkipped routes execution to UpsampleIfRequired further
            // down.
            if (aaMode == AntiAliasingQuality.AntiAliasingMode.None)
            {
                // No AA selected, skip this pass
                componentSkipped = true;
            }
            else if (aaMode == AntiAliasingQuality.AntiAliasingMode.MSAA)
            {
                // MSAA returns its own color and depth targets, so this branch never calls
                // UpsampleDepth. Only motion vectors still go through the upsample step.
                result = MSAA.ExecuteInternal(postAAWidth, postAAHeight, in _msaa, _quality, moduleParams.camera, colorRenderTexture,
                    depthRenderTexture, _usedStencilValuesCount, cmdBuffer,
                    out RenderTextureData outputRTData,
                    out RenderTextureData outputDepthRT, out componentSkipped);
                
                // Outputs are written only on success without skipping. A skip leaves the outputs
                // for UpsampleIfRequired to fill.
                if (result && !componentSkipped)
                {
                    outputs[0] = IGraphicsModule.CreateData(moduleParams, outputRTData, cmdBufferData);
                    outputs[1] = IGraphicsModule.CreateData(moduleParams, outputDepthRT, cmdBufferData);

                    result &= UpsampleMotionVectors(cmdBuffer, postAAWidth, postAAHeight,
                        ref cmdBufferData, ref moduleParams, inputs, ref outputs,
                        colorRenderTexture, motionVectors);
                }
            }
            else if (moduleParams.srpCamera == null || moduleParams.srpCamera.IsTemporalAntiAliasingAllowed() == false)
            {
                // Every mode other than None and MSAA is temporal. Without an SRP camera, or when
                // the camera disallows temporal AA, processing is skipped and the inputs are only
                // upsampled.
                componentSkipped = true;
            }
            else
            {
                // Starts as Invalid. If aaMode matches none of the cases below, result stays false
                // and componentSkipped stays false, so no outputs are written and the method
                // returns false.
                RenderTextureData outputRenderTargetData = RenderTextureData.Invalid;
                switch (aaMode)
                {
                    case AntiAliasingQuality.AntiAliasingMode.TAA:
                    {
                        // TAA reports no skip flag, so componentSkipped stays false. A TAA failure
                        // therefore returns false instead of falling back.
                        result = TAA.ExecuteInternal(postAAWidth, postAAHeight, in _taa, taaMode, ref moduleParams, cmdBuffer,
                            colorRenderTexture, depthRenderTexture, motionVectors, out outputRenderTargetData);
                        break;
                    }
                    case AntiAliasingQuality.AntiAliasingMode.DLSS:
                    {
                        // Only DLSS receives the albedo, specular albedo, normal-roughness and
                        // specular hit-distance inputs from slots 3 to 6.
                        DLSS.InputTexture inputTextures = new DLSS.InputTexture
                        {
                            colorRenderTexture = colorRenderTexture,        depthRenderTexture = depthRenderTexture, 
                            motionVectors = motionVectors,                  albedoRT = albedoRT,
                            specularAlbedoRT = specularAlbedoRT,            normalRoughnessRT = normalRoughnessRT,
                            specularHitDistanceRT = specularHitDistanceRT
                        };
                        result = DLSS.ExecuteInternal(postAAWidth, postAAHeight, in _dlss, _quality, ref moduleParams, cmdBuffer, inputTextures, out outputRenderTargetData, out componentSkipped);
                        break;
                    }
                    case AntiAliasingQuality.AntiAliasingMode.XESS:
                    {
                        result = XESS.ExecuteInternal(ref context, cmdBuffer, postAAWidth, postAAHeight, in _xess, _quality, ref moduleParams, colorRenderTexture,
                            depthRenderTexture, motionVectors, out outputRenderTargetData, out componentSkipped);
                        break;
                    }
                    case AntiAliasingQuality.AntiAliasingMode.FSR:
                    {
                        result = FSR.ExecuteInternal(ref context, cmdBuffer, postAAWidth, postAAHeight, in _fsr, _quality, ref moduleParams, colorRenderTexture, depthRenderTexture, motionVectors, out outputRenderTargetData, out componentSkipped);
                        break;
                    }
                    case AntiAliasingQuality.AntiAliasingMode.Switch_2_DLSS:
                    {
                        result = Switch2DLSS.ExecuteInternal(postAAWidth, postAAHeight, in _sw2Dlss, _quality, ref moduleParams,
                            cmdBuffer, colorRenderTexture, depthRenderTexture, motionVectors, out outputRenderTargetData, out componentSkipped);
                        break;
                    }
                }
                
                if (result && !componentSkipped)
                {
                    // outputs[0] must be written before UpsampleDepth, because UpsampleDepth reads
                    // it as the color target bound alongside the new depth target. The && also
                    // means motion vectors are processed only if depth succeeded.
                    outputs[0] = IGraphicsModule.CreateData(moduleParams, outputRenderTargetData, cmdBufferData);
                    
                    result = UpsampleDepth(cmdBuffer, postAAWidth, postAAHeight,
                        xrPassEnabled, 
                        ref cmdBufferData, ref moduleParams, inputs, ref outputs, 
                        colorRenderTexture, depthRenderTexture) &&
                        UpsampleMotionVectors(cmdBuffer, postAAWidth, postAAHeight,
                        ref cmdBufferData, ref moduleParams, inputs, ref outputs,
                        colorRenderTexture, motionVectors);
                }
            }

            // Replaces any earlier result. A skipped technique is judged solely by whether the
            // plain upsampling succeeds.
            if (componentSkipped)
            {
                result = UpsampleIfRequired(cmdBuffer,
                    ref cmdBufferData, ref moduleParams, inputs, ref outputs);
            }

            DrasarioSRPProfileMarker.End(ref _marker,cmdBuffer);
            
            return result;
        }

        /// <summary>
        /// Path used when AA is bypassed. It records no AA and only brings color, depth and motion
        /// vectors to the post-AA resolution.
        /// </summary>
        protected override unsafe bool ByPassInternal(
            ref ScriptableRenderContext context,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs,
            ref GraphicsData[] outputs)
        {
            CommandBufferData cmdBufferData = IGraphicsModule.GetCommandBuffer(moduleParams, inputs[7]);
            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(commandBufferDataPool, cmdBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            DrasarioSRPProfileMarker.Begin(ref _marker,cmdBuffer);
      
            bool result = UpsampleIfRequired(cmdBuffer, ref
                    cmdBufferData, ref moduleParams, inputs, ref outputs);
      
            DrasarioSRPProfileMarker.End(ref _marker,cmdBuffer);

            return result;
        }
        
        /// <summary>
        /// Re-reads inputs and recomputes the post-AA size so it can run from either entry point.
        /// Color goes first because UpsampleDepth reads outputs[0], and &amp;&amp; stops at the
        /// first failure, leaving later outputs unwritten.
        /// </summary>
        private bool UpsampleIfRequired(CommandBuffer cmdBuffer, ref CommandBufferData cmdBufferData, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            RenderTextureData colorRenderTexture =
                inputs[0].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[0]) : RenderTextureData.Invalid;
            RenderTextureData depthRenderTexture =
                inputs[2].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[2]) : RenderTextureData.Invalid;
            RenderTextureData motionVectors =
                inputs[1].valid ? IGraphicsModule.GetData<RenderTextureData>(moduleParams, inputs[1]) : RenderTextureData.Invalid;
            
            int postAAWidth, postAAHeight;
            bool xrPassEnabled;
            
            RenderTextureResolutionHandler.GetPostAAResolution(_scalingQuality,
                moduleParams.xrPass, moduleParams.camera,
                1.0f, out xrPassEnabled, out postAAWidth, out postAAHeight);

            return UpsampleColor(cmdBuffer, postAAWidth, postAAHeight, xrPassEnabled,
                ref cmdBufferData, ref moduleParams, inputs, ref outputs, colorRenderTexture) &&
                UpsampleDepth(cmdBuffer, postAAWidth, postAAHeight, xrPassEnabled, 
                    ref cmdBufferData, ref moduleParams, inputs, ref outputs,
                    colorRenderTexture, depthRenderTexture) &&
                UpsampleMotionVectors(cmdBuffer, postAAWidth, postAAHeight,
                    ref cmdBufferData, ref moduleParams, inputs, ref outputs,
                    colorRenderTexture, motionVectors);
        }
        
        /// <summary>
        /// Fails if color is missing or larger than the target, because only upscaling is handled.
        /// Same size without dynamic scale passes the input through. Any other case, for example a
        /// 1280x720 input with a 1920x1080 target, gets a new 1920x1080 target.
        /// </summary>
        private bool UpsampleColor(CommandBuffer cmdBuffer, int width, int height, bool xrPassEnabled,
            ref CommandBufferData cmdBufferData, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs,
            RenderTextureData colorRenderTexture)
        {
            if (colorRenderTexture.IsValid == false ||
                colorRenderTexture.Descriptor.width > width || colorRenderTexture.Descriptor.height > height)
            { 
                return false;
            }
            
            if (colorRenderTexture.Descriptor.useDynamicScale == false && 
                colorRenderTexture.Descriptor.width == width &&
                colorRenderTexture.Descriptor.height == height)
            {
                outputs[0] = GraphicsData.Preserve(ref inputs[0]);
                
                return true;
            }

            // Keeps the source color format, so only the resolution changes.
            RenderTextureFormat format = colorRenderTexture.Descriptor.colorFormat;
            
            RenderTargetIdentifier targetID = new RenderTargetIdentifier(Uniforms.UpsampledColorProperty);
            
            // Under XR the descriptor copies the XR pass's dimension, slice count and VR usage, so
            // array-based stereo targets keep their layout; otherwise it is a single 2D texture.
            RenderTextureDescriptor descriptor = new RenderTextureDescriptor(width, height, format)
            {
                dimension = xrPassEnabled ?  moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = xrPassEnabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = xrPassEnabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
            };
            
            cmdBuffer.BeginSample("Upsample Color");

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.UpsampledColorProperty, descriptor,
                false, FilterMode.Trilinear);
            // The draw below covers the whole new target, which is allocated at the post-AA size.
            cmdBuffer.SetRenderTarget(targetID);

            // The source is exposed through the global _ColorTex for the UpsampleColor pass.
            cmdBuffer.SetGlobalTexture(Uniforms.ColorTexProperty, colorRenderTexture.RenderTargetID);
            cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material,
                0, Passes.UpsampleColor);
            
            cmdBuffer.EndSample("Upsample Color");
            
            // The output refers to the temporary target by its property ID, not by a texture
            // object.
            RenderTextureData renderTextureData = new RenderTextureData(Uniforms.UpsampledColorProperty, descriptor);
            outputs[0] = IGraphicsModule.CreateData(moduleParams, renderTextureData, cmdBufferData);
            
            return true;
        }

        /// <summary>
        /// Validates depth against the color input first: it must have the same size and
        /// dynamic-scale flag and must not exceed the target. A missing depth input skips these
        /// checks and is forwarded as-is.
        /// </summary>
        private bool UpsampleDepth(CommandBuffer cmdBuffer, int width, int height, bool xrPassEnabled, 
            ref CommandBufferData cmdBufferData, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs,
            RenderTextureData colorRenderTexture, RenderTextureData depthRenderTexture)
        {
            if (depthRenderTexture.IsValid)
            {
                if (depthRenderTexture.Descriptor.width != colorRenderTexture.Descriptor.width ||
                    depthRenderTexture.Descriptor.height != colorRenderTexture.Descriptor.height ||
                    depthRenderTexture.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale)
                {
                    return false;
                }

                if (depthRenderTexture.Descriptor.width > width || depthRenderTexture.Descriptor.height > height)
                {
                    return false;
                }
            }

            // Pass-through covers three cases: upsampling disabled, no depth input, or a depth
            // input already at the target size without dynamic scale.
            if (_upsampleDepth == false || depthRenderTexture.IsValid == false ||
                (depthRenderTexture.Descriptor.useDynamicScale == false &&
                 depthRenderTexture.Descriptor.width == width &&
                 depthRenderTexture.Descriptor.height == height))
            {
                outputs[1] = GraphicsData.Preserve(ref inputs[2]);
                return true;
            }
            
            // A depth-only format with a 24-bit depth buffer. The stencil writes later in this
            // method draw into this target.
            const RenderTextureFormat format = RenderTextureFormat.Depth;
            const int depthBits = 24;

            RenderTextureDescriptor renderTextureDescriptor = new RenderTextureDescriptor(width, height, format, depthBits)
            {
                dimension = xrPassEnabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = xrPassEnabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = xrPassEnabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
            };

            cmdBuffer.BeginSample("Upsample Depth");

            // Stencil handling is driven only by the configured count, not by the input texture's
            // format.
            bool hasStencil = _usedStencilValuesCount > 0;
            RenderTargetIdentifier targetID = new RenderTargetIdentifier(Uniforms.UpsampledDepthProperty);
            // The temporary depth target is allocated at the post-AA size.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.UpsampledDepthProperty, renderTextureDescriptor, false, FilterMode.Trilinear);

            // Reads the color output already set by the caller and binds it as the color
            // attachment next to the new depth target for the passes below.
            RenderTextureData upsampledColorRT = IGraphicsModule.GetData<RenderTextureData>(moduleParams, outputs[0]);
            cmdBuffer.SetRenderTarget(upsampledColorRT.RenderTargetID, targetID);

            if (hasStencil)
            {
                // Stencil is cleared before depth is written, so that ResolveStencil starts from a
                // known state.
                cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.ClearStencil);
            }

            cmdBuffer.SetGlobalTexture(Uniforms.DepthTexProperty, depthRenderTexture.RenderTargetID);
            cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material,
                0, Passes.UpsampleDepth);

            if (hasStencil)
            {
                // Passes the source color size, not the target size, so the scratch stencil
                // texture matches the low-resolution depth it is extracted from.
                ResolveStencil(cmdBuffer, colorRenderTexture.Descriptor.width, colorRenderTexture.Descriptor.height, 
                    _usedStencilValuesCount,
                    depthRenderTexture.RenderTargetID, colorRenderTexture.RenderTargetID, targetID, 
                    depthRenderTexture.Descriptor.useDynamicScale,
                    moduleParams.xrPass);
            }

            cmdBuffer.EndSample("Upsample Depth");
            
            RenderTextureData renderTextureData = new RenderTextureData(Uniforms.UpsampledDepthProperty, renderTextureDescriptor);
            outputs[1] = IGraphicsModule.CreateData(moduleParams, renderTextureData, cmdBufferData);
            
            return true;
        }

        /// <summary>
        /// Rebuilds stencil in the upsampled depth target one reference value at a time, using a
        /// single-channel half-float scratch texture as the go-between.
        /// </summary>
        private void ResolveStencil(CommandBuffer cmdBuffer, int width, int height, int valuesCount, RenderTargetIdentifier depthTextureID, RenderTargetIdentifier resolvedColorTextureID, RenderTargetIdentifier resolvedDepthTextureID,
            bool sourceUseDynamicScale, XRPass xrPass)
        {
            cmdBuffer.BeginSample("Resolve Stencil");
            
            RenderTargetIdentifier resolvedStencilTextureID = new RenderTargetIdentifier(Uniforms.ResolvedStencilTex);
            // RHalf with no depth buffer. It takes its dynamic-scale flag from the source, so it
            // scales together with the depth texture it is read alongside.
            RenderTextureDescriptor resolvedStencilDesc = new RenderTextureDescriptor(width, height, 
                RenderTextureFormat.RHalf,0)
            {
                dimension = xrPass.enabled ? xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = xrPass.enabled ? xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = xrPass.enabled ? xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None,
                useDynamicScale = sourceUseDynamicScale
            };

            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.ResolvedStencilTex, resolvedStencilDesc, filter: FilterMode.Point);

            // Runs for values 1 through valuesCount inclusive; a count of 3 uses references 1, 2
            // and 3. Value 0 is never processed.
            for (int i = 1; i < valuesCount + 1; i++)
            {
                cmdBuffer.SetGlobalInt(Uniforms.StencilRef, i);
                // The scratch texture is the color target and the source depth texture the depth
                // target. The scratch is cleared and then written by ExtractStencil for the
                // current reference.
                cmdBuffer.SetRenderTarget(resolvedStencilTextureID, depthTextureID);
                cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.ClearStencilColor);
                cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.ExtractStencil);
                // Switches to the upsampled color and depth targets, then WriteStencil reads the
                // scratch texture as a global to write the current reference.
                cmdBuffer.SetRenderTarget(resolvedColorTextureID, resolvedDepthTextureID);
                cmdBuffer.SetGlobalTexture(Uniforms.ResolvedStencilTex, resolvedStencilTextureID);
                cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material, 0, Passes.WriteStencil);
            }

            // The scratch texture is released inside this method once every value has been
            // written, unlike the upsample targets, which leave through the outputs.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.ResolvedStencilTex);
            
            cmdBuffer.EndSample("Resolve Stencil");
        }
        
        /// <summary>
        /// Same validation as depth: motion vectors must match the color input in size and
        /// dynamic-scale flag and must not exceed the target. Unlike the other two upsamplers, it
        /// reads the XR state directly from moduleParams.xrPass.
        /// </summary>
        private bool UpsampleMotionVectors(CommandBuffer cmdBuffer, int width, int height,
            ref CommandBufferData cmdBufferData, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs,
            RenderTextureData colorRenderTexture, RenderTextureData motionVectors)
        {
            if (motionVectors.IsValid)
            {
                if (motionVectors.Descriptor.width != colorRenderTexture.Descriptor.width ||
                    motionVectors.Descriptor.height != colorRenderTexture.Descriptor.height ||
                    motionVectors.Descriptor.useDynamicScale != colorRenderTexture.Descriptor.useDynamicScale)
                {
                    return false;
                }

                if (motionVectors.Descriptor.width > width || motionVectors.Descriptor.height > height)
                {
                    return false;
                }
            }

            if (_upsampleMotionVectors == false || motionVectors.IsValid == false ||
                (motionVectors.Descriptor.useDynamicScale == false &&
                 motionVectors.Descriptor.width == width &&
                 motionVectors.Descriptor.height == height))
            {
                // Motion vectors go to output slot 2 from input slot 1. The slot numbers differ
                // between the input and output lists.
                outputs[2] = GraphicsData.Preserve(ref inputs[1]);
                return true;
            }
            
            // Keeps the source motion-vector format, so only the resolution changes.
            RenderTextureFormat format = motionVectors.Descriptor.colorFormat;
            
            RenderTargetIdentifier targetID = new RenderTargetIdentifier(Uniforms.UpsampledMotionVectorsProperty);
            
            RenderTextureDescriptor descriptor = new RenderTextureDescriptor(width, height, format)
            {
                dimension = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.dimension : TextureDimension.Tex2D,
                volumeDepth = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.volumeDepth : 1,
                vrUsage = moduleParams.xrPass.enabled ? moduleParams.xrPass.renderTargetDesc.vrUsage : VRTextureUsage.None
            };
            
            cmdBuffer.BeginSample("Upsample Motion Vectors");

            // The temporary motion-vector target is allocated at the post-AA size.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, Uniforms.UpsampledMotionVectorsProperty, descriptor,
                false, FilterMode.Trilinear);
            cmdBuffer.SetRenderTarget(targetID);

            // Reuses the _ColorTex global for the source. This replaces the color binding set
            // earlier in the same command buffer by UpsampleColor.
            cmdBuffer.SetGlobalTexture(Uniforms.ColorTexProperty, motionVectors.RenderTargetID);
            cmdBuffer.DrawMesh(GraphicsHelper.GetBlitMesh(true), Matrix4x4.identity, _material,
                0, Passes.UpsampleMotionVectors);
            
            cmdBuffer.EndSample("Upsample Motion Vectors");
            
            // The output refers to the temporary motion-vector target by its property ID.
            RenderTextureData renderTextureData = new RenderTextureData(Uniforms.UpsampledMotionVectorsProperty, descriptor);
            outputs[2] = IGraphicsModule.CreateData(moduleParams, renderTextureData, cmdBufferData);
            
            return true;
        }
        
        /// <summary>
        /// Input order fixes the indices used throughout this class: 0 color, 1 motion vectors, 2
        /// depth, 3 to 6 the DLSS extras and 7 the command buffer. Color is the only entry whose
        /// flag is false.
        /// </summary>
        protected override void GetInputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // Motion vector
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // Depth
            
            // Dlss specific inputs
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // Albedo
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // SpecularAlbedo
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // NormalRoughness
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true); // SpecularHitDistance
            
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        /// <summary>
        /// Output slots are 0 color, 1 depth and 2 motion vectors, the indices every write above
        /// uses.
        /// </summary>
        protected override void GetOutputTypesInternal(ref Unity.Collections.NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }
        #endregion
    }
}
