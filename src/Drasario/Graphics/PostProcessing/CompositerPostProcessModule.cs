/*
 * Composites a source render texture into a newly allocated, random-write temporary texture using
 * a compute kernel, optionally mixing in a bloom texture and a local tonemapping luminance
 * texture. CreateInternal looks up the kernel, builds the Bloom helper from that kernel and
 * creates the two local keywords; ExecuteInternal then uses them each frame. Execute reads inputs
 * by slot (0 source, 1 optional bloom, 2 optional command buffer, 3 optional luminance), sets
 * keywords and textures, dispatches over the source size and outputs the new texture. When the
 * camera disallows post processing, the source is forwarded unchanged through the bypass path.
 * DestroyInternal releases the kernel and the bloom helper.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using FilterMode = UnityEngine.FilterMode;
using RenderTextureDescriptor = UnityEngine.RenderTextureDescriptor;

namespace Drasario.Graphics.PostProcessing
{
    public class CompositerPostProcessModule : IGraphicsModule
    {
        /// <summary>
        /// Applied through the KEEP_ALPHA keyword on every execute, so changing it takes effect on
        /// the next frame without recreating the module.
        /// </summary>
        [SerializeField]
        private bool _keepAlpha = false;

        //compositer properties
        [SerializeField]
        private ComputeShader _computeShader = null;
        /// <summary>
        /// Set in CreateInternal and released in DestroyInternal; Bloom is built from this same
        /// kernel, so its parameters bind to the compositing dispatch.
        /// </summary>
        private ComputeKernel _computeKernel = default;

        /// <summary>
        /// Built against _computeShader in CreateInternal; cmd.SetKeyword takes these by ref, so
        /// they live in a field rather than being rebuilt per frame.
        /// </summary>
        private LocalKeywords _localKeywords = default;

        //Bloom
        private Bloom _bloom = default;

        /// <summary>
        /// Property IDs are resolved once, when the class is first used, instead of hashing strings
        /// on every execute.
        /// </summary>
        private static class Uniforms
        {
            public static readonly int CompositerResultProperty = Shader.PropertyToID("_CompositedResult");
            public static readonly int SourceTextureProperty = Shader.PropertyToID("_SourceTexture");
            public static readonly int SourceTextureTexelSizeProperty = Shader.PropertyToID("_SourceTexture_TexelSize");

            public static readonly int LocalTonemappingLuminanceProperty = Shader.PropertyToID("_LocalTonemappingLuminance");
            public static readonly int LocalTonemappingTexelSizeProperty = Shader.PropertyToID("_LocalTonemappingTexelSize");

        }

        /// <summary>
        /// Must match a kernel name inside _computeShader for ComputeKernel.TryCreate to find it.
        /// </summary>
        private static readonly string _ComputeKernelName = "Compositer";

        private static class Keywords
        {
            public static readonly string KeepAlpha = "KEEP_ALPHA";
            public static readonly string LocalTonemapping = "DRASARIO_USE_LOCALTONEMAPPING";
        }

        private struct LocalKeywords
        {
            public LocalKeyword keepAlpha;
            public LocalKeyword localTonemapping;
        }

        /// <summary>
        /// The arguments 4 and 1 equal the number of input and output descriptions declared in
        /// GetInputTypesInternal and GetOutputTypesInternal.
        /// </summary>
        private CompositerPostProcessModule() : base(4, 1) { }

        public override bool IsCreated()
        {
            // Requires both an assigned shader and a valid Bloom helper, which exists only after
            // CreateInternal has passed its shader check.
            return _computeShader != null && Bloom.IsValid(in _bloom);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Without a shader, no kernel, bloom or keywords are created, and IsCreated keeps
            // returning false.
            if (_computeShader == null) return false;

            //compositer
            _computeKernel = ComputeKernel.TryCreate(_computeShader, _ComputeKernelName);

            //bloom
            _bloom = Bloom.Create(in _computeKernel);

            //keyword
            _localKeywords = new LocalKeywords
            {
                keepAlpha = new LocalKeyword(_computeShader, Keywords.KeepAlpha),
                localTonemapping = new LocalKeyword(_computeShader, Keywords.LocalTonemapping)
            };

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Releases the kernel first; the Bloom helper built from it is disposed on the next
            // line.
            ComputeKernel.Dispose(ref _computeKernel);

            Bloom.Dispose(ref _bloom);
        }

        /// <summary>
        /// The command buffer is checked before the bypass test, so a missing buffer returns false
        /// even when post processing is disallowed.
        /// </summary>
        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            //get input source
            RenderTextureData sourceData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);

            //get command buffer
            if (!sourceData.IsValid)
                return false;

            // Slot 2 is declared optional; GetCommandBuffer resolves the buffer this module
            // records into.
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);

            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);
            // With no buffer, nothing is recorded and no output is written.
            if (cmd == null)
                return false;

            //frame debugger
            if (!moduleParams.srpCamera.IsPostProcessingAllowed())
                return ByPassInternal(ref context, in commandBufferDataPool, ref moduleParams, inputs, ref outputs);

            // Begun only after the bypass check so the bypass path records no sample; closed at
            // the end of the dispatch.
            cmd.BeginSample(Identifier);

            //prepare output
            RenderTextureData compositeData;

            //Set Bloom
            RenderTextureData bloomData = RenderTextureData.Invalid;
            // Bloom is optional; when the slot is empty, bloomData stays Invalid and is still
            // passed to SetComputeParameters.
            if (inputs[1].valid)
            {
                bloomData = GetData<RenderTextureData>(in moduleParams, in inputs[1]);
            }
            Bloom.SetComputeParameters(in _bloom, in bloomData, cmd);

            //Set localTonemapping
            RenderTextureData localTonemappingLuminanceData = RenderTextureData.Invalid;
            if (inputs[3].valid)
            {
                localTonemappingLuminanceData = GetData<RenderTextureData>(in moduleParams, in inputs[3]);
            }

            // The luminance keyword is set on or off every frame, so a frame without luminance
            // input turns off a keyword left on by an earlier frame.
            bool localToneMapping = localTonemappingLuminanceData.IsValid;
            cmd.SetKeyword(_computeShader, ref _localKeywords.localTonemapping, localToneMapping);
            if (localToneMapping)
            {
                _computeKernel.SetComputeTextureParam(cmd, Uniforms.LocalTonemappingLuminanceProperty, localTonemappingLuminanceData.RenderTargetID);
                cmd.SetComputeVectorParam(_computeShader, Uniforms.LocalTonemappingTexelSizeProperty, TextureHelper.GetTextureTexelSize(localTonemappingLuminanceData));
            }

            //Set KEEP_ALPHA
            cmd.SetKeyword(_computeShader, ref _localKeywords.keepAlpha, _keepAlpha);

            //Calculate compositeData
            RenderTextureDescriptor compositeDescriptor = sourceData.Descriptor;
            // Random write lets the kernel write into the texture; dynamic scaling is turned off
            // on the result while keeping the source's other settings.
            compositeDescriptor.enableRandomWrite = true;
            compositeDescriptor.useDynamicScale = false;

            compositeData = new RenderTextureData(Uniforms.CompositerResultProperty, compositeDescriptor,false);
            // Allocated under the same name ID as the _CompositedResult uniform, so the binding
            // below and the output data refer to this temporary texture.
            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, compositeData.NameID, compositeDescriptor, false, FilterMode.Bilinear);

            //Setup Texture and Dispatch
            _computeKernel.SetComputeTextureParam(cmd, Uniforms.CompositerResultProperty, compositeData.RenderTargetID);
            _computeKernel.SetComputeTextureParam(cmd, Uniforms.SourceTextureProperty, sourceData.RenderTargetID);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.SourceTextureTexelSizeProperty, TextureHelper.GetTextureTexelSize(sourceData));
            // The dispatch covers the full descriptor width and height of the source, one thread
            // per pixel in the result.
            _computeKernel.CeilDispatch(cmd, sourceData.Descriptor.width, sourceData.Descriptor.height, 1);

            cmd.EndSample(Identifier);

            //Set outputs
            outputs[0] = CreateData(in moduleParams, compositeData, commandBufferData);

            return true;
        }

        /// <summary>
        /// Forwards the source as output, so downstream modules still get a texture when
        /// compositing is skipped.
        /// </summary>
        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);
            return true;
        }

        /// <summary>
        /// The order here defines the input slots that ExecuteInternal indexes: 0 source
        /// (required), 1 bloom, 2 command buffer, 3 luminance.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
        }

        /// <summary>
        /// The single output is the composited texture, or the forwarded source on bypass.
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        /// <summary>
        /// Labels both the profiler sample and the temporary render texture allocation.
        /// </summary>
        private static readonly string Identifier = "PostProcess/Compositer";
    }
}
