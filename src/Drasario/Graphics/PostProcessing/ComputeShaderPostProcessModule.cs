/*
 * Runs a user-configured compute kernel over two render textures, with the shader, kernel name and
 * shader property names set through serialized fields. CreateInternal turns the names into a
 * kernel and property IDs. ExecuteInternal binds inputs[1] and inputs[0] under the configured
 * names, optionally sets their texel size vectors, dispatches over the dynamic-resolution size of
 * inputs[0] and forwards inputs[0] as the output. No texture is allocated; the kernel's effect
 * lands in the bound textures.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public class ComputeShaderPostProcessModule : IGraphicsModule
    {
        [SerializeField]
        private ComputeShader _computeShader = null;
        private ComputeKernel _kernel = default;

        [SerializeField]
        string _kernelName = "";

        //ids for input output
        [SerializeField]
        string _inputTextureName = "";

        [SerializeField]
        string _inputTexelSizeName = "";


        [SerializeField]
        string _outputTextureName = "";

        [SerializeField]
        string _outputTexelSizeName = "";

        /// <summary>
        /// -1 marks an ID that is not resolved; the texel size IDs stay -1 when their names are
        /// empty, and Execute then skips setting them.
        /// </summary>
        private int _inputTextureID = -1;
        private int _inputTexelSizeID = -1;

        private int _outputTextureID = -1;
        private int _outputTexelSizeID = -1;

        public static readonly string Identifier = "PostProcess/ComputeShader";

        private ComputeShaderPostProcessModule() : base(3, 1) { }

        public override bool IsCreated()
        {
            // Creation counts only when the kernel is valid and both texture IDs were resolved by
            // CreateInternal.
            return ComputeKernel.IsValid(in _kernel) && _inputTextureID != -1 && _outputTextureID != -1;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null) return false;

            // The kernel is looked up by the serialized name in the assigned shader.
            _kernel = ComputeKernel.TryCreate(_computeShader, _kernelName);

            _inputTextureID = Shader.PropertyToID(_inputTextureName);
            // A texel size name is optional; for example, an empty _inputTexelSizeName leaves the
            // ID at -1.
            _inputTexelSizeID = _inputTexelSizeName.Length > 0 ? Shader.PropertyToID(_inputTexelSizeName) : -1;

            _outputTextureID = Shader.PropertyToID(_outputTextureName);
            _outputTexelSizeID = _outputTexelSizeName.Length > 0 ? Shader.PropertyToID(_outputTexelSizeName) : -1;

            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            ComputeKernel.Dispose(ref _kernel);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            RenderTextureData sourceData = GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            RenderTextureData outputData = GetData<RenderTextureData>(in moduleParams, in inputs[1]);

            // Both textures are required; if either is invalid, nothing is recorded and no output
            // is written.
            if (!outputData.IsValid || !sourceData.IsValid)
                return false;

            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[2]);

            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmd == null)
                return false;

            //Input
            _kernel.SetComputeTextureParam(cmd, _inputTextureID, outputData.RenderTargetID);
            // The texel size comes from the dynamic-resolution size of inputs[1], not from its
            // full descriptor size.
            if(_inputTexelSizeID != -1)
            {
                // The vector is derived from inputs[1], the same texture bound under the input
                // texture name.
                cmd.SetComputeVectorParam(_computeShader, _inputTexelSizeID, TextureHelper.GetTextureTexelSize(DynamicResolutionScaler.GetDRSSize(outputData.Descriptor)));
            }

            //Dispatch
            Vector2Int size = DynamicResolutionScaler.GetDRSSize(sourceData.Descriptor);

            // inputs[0] is bound under the output texture name, and its dynamic-resolution size
            // both sizes the dispatch and feeds the output texel size.
            _kernel.SetComputeTextureParam(cmd, _outputTextureID, sourceData.RenderTargetID);
            if (_outputTexelSizeID != -1)
            {
                cmd.SetComputeVectorParam(_computeShader, _outputTexelSizeID, TextureHelper.GetTextureTexelSize(size));
            }

            // The thread count follows the scaled size, so pixels outside the dynamic-resolution
            // area are not dispatched.
            _kernel.CeilDispatch(cmd, size);

            //Forward source
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            // The output slot carries inputs[0] forward rather than a new texture.
            return true;
        }

        protected override bool ByPassInternal(ref ScriptableRenderContext context, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Bypass produces the same output as a normal run, inputs[0] unchanged, only without
            // the dispatch.
            outputs[0] = GraphicsData.Preserve(ref inputs[0]);

            return true;
        }


        /// <summary>
        /// Slot order matches ExecuteInternal: 0 and 1 are required render textures, and 2 is an
        /// optional command buffer.
        /// </summary>
        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);

        }

        /// <summary>
        /// One render texture output, filled with the forwarded inputs[0].
        /// </summary>
        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;

        }
    }
}
