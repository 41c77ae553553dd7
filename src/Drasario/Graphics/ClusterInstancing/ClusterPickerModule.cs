/*
 * For scene-view cameras, draws cluster instances with a picking pass into a float target. It then
 * dispatches a compute kernel that writes into the picker component's result buffer, reading that
 * target at the flipped mouse position. Picking runs only when the component's request asks for an
 * update. The outline pass runs on every scene-view frame into a separate target, and that target
 * becomes the module's render texture output. Other camera types receive empty render texture
 * data.
 */
using Drasario.Common;
using Drasario.Graphics.Quality;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public class ClusterPickerModule : IGraphicsModule
    {
        private static readonly string Identifier = "Cluster/Picker";

        // For Instancing
        private const string PICKER_SHADER_TAG = "MetaInstancePicker";
        /// <summary>
        /// Pass tag used to draw instances into the picking target.
        /// </summary>
        private static readonly ClusterShaderTagId PICKER_SHADER_TAG_ID = ClusterShaderTagId.Create(PICKER_SHADER_TAG);

        private const string OUTLINE_SHADER_TAG = "Outline";
        /// <summary>
        /// Pass tag used to draw instances into the outline target.
        /// </summary>
        private static readonly ClusterShaderTagId OUTLINE_SHADER_TAG_ID = ClusterShaderTagId.Create(OUTLINE_SHADER_TAG);

        private static readonly string PICKING_KERNEL_NAME = "PickingKernel";

        [SerializeField]
        private ComputeShader _pickingComputeShader;

        /// <summary>
        /// Created by CreateInternal from PICKING_KERNEL_NAME; IsCreated reports whether this
        /// kernel is valid.
        /// </summary>
        private ComputeKernel _pickingKernel;

        /// <summary>
        /// Four inputs and one output.
        /// </summary>
        private ClusterPickerModule() : base(4, 1)
        { }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // Input indices: 0 is the cluster count, 1 is camera color, 2 is camera depth and 3 is
            // the command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.SignedInteger, false);

            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, true);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
            graphicsDataTypes[count++] = GraphicsDataType.RenderTexture;
        }

        public override bool IsCreated()
        {
            return ComputeKernel.IsValid(in _pickingKernel);
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // CreateInternal returns true even if the kernel could not be created; IsCreated is
            // what reports the failure.
            _pickingKernel = ComputeKernel.TryCreate(_pickingComputeShader, PICKING_KERNEL_NAME);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            // Releases the kernel created in CreateInternal.
            ComputeKernel.Dispose(ref _pickingKernel);
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams, GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // Without a count, this returns false and writes no output.
            if (!inputs[0].valid)
            {
                return false;
            }

            // Non-scene-view cameras get empty render texture data and a successful result.
            if (moduleParams.camera.cameraType != CameraType.SceneView)
            {
                outputs[0] = new GraphicsData(GraphicsDataType.RenderTexture);
                return true;
            }

            CommandBufferData cameraCommandBufferData = GetCommandBuffer(moduleParams, inputs[3]);

            CommandBuffer cmdBuffer = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, cameraCommandBufferData);
            if (cmdBuffer == null)
            {
                return false;
            }

            ClusterComponentPicker componentPicker = GraphicsComponent.Get<ClusterComponentPicker>(ClusterComponentPicker.Type);

            int clusterCount = GetData<int>(moduleParams, inputs[0]);
            RenderTextureData cameraColorTextureData = GetData<RenderTextureData>(moduleParams, inputs[1]);
            RenderTextureData cameraDepthTextureData = GetData<RenderTextureData>(moduleParams, inputs[2]);

            // The request supplies the shouldUpdate flag and the mouse position used for this
            // frame's picking.
            var pickingReq = componentPicker.Request;
            if (pickingReq.shouldUpdate)
            {
                //Draw Picker Buffer
                if(cameraDepthTextureData.IsValid)
                {

                    // With a valid camera depth, the picking target is allocated without depth
                    // bits, and the camera depth is bound as its depth attachment.
                    RenderTextureAllocator.GetTemporaryRT(
                        cmdBuffer,
                        Identifier, 
                        Uniforms.ClusterPickingRenderTargetProperty, 
                        moduleParams.camera.pixelWidth,
                        moduleParams.camera.pixelHeight,
                        0,
                        FilterMode.Point,
                        RenderTextureFormat.RFloat);

                    cmdBuffer.SetRenderTarget(
                        new RenderTargetIdentifier(Uniforms.ClusterPickingRenderTargetProperty),
                        cameraDepthTextureData.RenderTargetID);
                        
                    // Clears color only, which keeps the existing camera depth for the picking
                    // draw.
                    cmdBuffer.ClearRenderTarget(false, true, Color.black, 1f);
                }
                else
                {
                    // Without camera depth, the picking target gets its own 24-bit depth buffer,
                    // and both depth and color are cleared.
                    RenderTextureAllocator.GetTemporaryRT(
                        cmdBuffer,
                        Identifier,
                        Uniforms.ClusterPickingRenderTargetProperty,
                        moduleParams.camera.pixelWidth,
                        moduleParams.camera.pixelHeight,
                        24,
                        FilterMode.Point,
                        RenderTextureFormat.RFloat);

                    cmdBuffer.SetRenderTarget(
                        new RenderTargetIdentifier(Uniforms.ClusterPickingRenderTargetProperty));
                    cmdBuffer.ClearRenderTarget(true, true, Color.black, 1f);
                }

                cmdBuffer.BeginSample("Draw Picker Cluster");

                // All three categories are drawn, so every visible cluster can be picked.
                ClusterRenderingFlags pickerCullingLayers = ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.DynamicOpaque | ClusterRenderingFlags.Transparent;
                ClusterInstancing.Draw(
                    cmdBuffer,
                    clusterCount,
                    PICKER_SHADER_TAG_ID, pickerCullingLayers, ClusterSortedMode.None);

                cmdBuffer.EndSample("Draw Picker Cluster");

                //Compute Result
                //Use ComputeShader To Compute a Range
                GraphicsBuffer result = componentPicker.PickingResultBuffer;

                cmdBuffer.BeginSample("Compute Picking Result");

                // The Y coordinate is flipped against the pixel height; for example, a height of
                // 1080 and a mouse Y of 100 give 980.
                Vector4 mousePos = new Vector4(
                    pickingReq.mousePosition.x,
                    moduleParams.camera.pixelHeight - pickingReq.mousePosition.y,
                    0, 0);
                cmdBuffer.SetComputeVectorParam(_pickingComputeShader, Uniforms.ClusterPickingMousePositionProperty, mousePos);

                _pickingKernel.SetComputeBufferParam(cmdBuffer, Uniforms.ClusterPickingResultBufferProperty, result);
                _pickingKernel.SetComputeTextureParam(cmdBuffer,
                    Uniforms.ClusterPickingRenderTargetProperty, new RenderTargetIdentifier(Uniforms.ClusterPickingRenderTargetProperty));
                // Dispatches a single thread group.
                _pickingKernel.Dispatch(cmdBuffer, 1, 1, 1);

                // The release is recorded after the dispatch on the same command buffer, so the
                // kernel reads the target before it is freed.
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, Uniforms.ClusterPickingRenderTargetProperty);

                cmdBuffer.EndSample("Compute Picking Result");

                // Called after the picking commands are recorded on this buffer.
                componentPicker.UpdatePickingData(cmdBuffer);
            }

            //Draw Outline
            RenderTextureDescriptor textureDesc = new RenderTextureDescriptor(moduleParams.camera.pixelWidth, moduleParams.camera.pixelHeight, RenderTextureFormat.RFloat, 24);

            // Sadly, render texture binding as parameters. So we need to generate for them before pipeline binding.....
            RenderTextureData outlineRenderTextureData = new RenderTextureData(Uniforms.ClusterOutlineRenderTargetProperty, textureDesc, false);

            // This target is not released here, because it leaves the module as the output.
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, outlineRenderTextureData.NameID, textureDesc, FilterMode.Point);

            cmdBuffer.SetRenderTarget(new RenderTargetIdentifier(Uniforms.ClusterOutlineRenderTargetProperty));
            // Clears both depth and color of the outline target before the outline draw.
            cmdBuffer.ClearRenderTarget(true, true, Color.black, 1f);

            cmdBuffer.BeginSample("Draw Outline Cluster");

            ClusterRenderingFlags outlineCullingLayers = ClusterRenderingFlags.StaticOpaque | ClusterRenderingFlags.DynamicOpaque | ClusterRenderingFlags.Transparent;
            ClusterInstancing.Draw(
                cmdBuffer,
                clusterCount,
                OUTLINE_SHADER_TAG_ID, outlineCullingLayers, ClusterSortedMode.None);

            cmdBuffer.EndSample("Draw Outline Cluster");

            // Rebinds the camera targets only when both are valid; otherwise the outline target
            // stays bound for later commands.
            if(cameraColorTextureData.IsValid && cameraDepthTextureData.IsValid)
            {
                cmdBuffer.SetRenderTarget(
                    cameraColorTextureData.RenderTargetID,
                    cameraDepthTextureData.RenderTargetID);
            }

            // The output carries the outline texture together with the command buffer it was
            // recorded on.
            outputs[0] = CreateData(moduleParams, outlineRenderTextureData, cameraCommandBufferData);
            return true;
        }

        /// <summary>
        /// Shader property IDs shared by the picking and outline draws and the picking kernel.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int ClusterPickingMousePositionProperty = Shader.PropertyToID("_ClusterPickingMousePosition");
            public static readonly int ClusterPickingResultBufferProperty = Shader.PropertyToID("_ClusterPickingResultBuffer");
            public static readonly int ClusterPickingRenderTargetProperty = Shader.PropertyToID("_ClusterPickingRenderTarget");

            public static readonly int ClusterOutlineRenderTargetProperty = Shader.PropertyToID("_ClusterOutlineRenderTarget");
        }
    }

}
