/*
 * Draws the overlay UI in XR by rendering it into a fixed-size temporary texture and then showing
 * that texture on a quad placed in front of the camera in the XR view. Each execute allocates and
 * clears the texture, pauses single-pass rendering while the engine draws the overlay UI into it,
 * resumes single-pass, then binds the XR render target and draws the quad with a material built
 * from the serialized shader. CreateInternal must run before ExecuteInternal, since the quad mesh
 * and the material are only built there.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Unity.Mathematics;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.XR
{
    public class XRRenderOverlayUIModule : IGraphicsModule
    {
        public static readonly string Identifier = "XR/Render Overlay UI";
        private static class Uniforms
        {
            public static readonly int OverlayUITextureProperty = Shader.PropertyToID("_OverlayUITexture");
        }

        [SerializeField] private Shader _shader;

        private Mesh _quadMesh;

        private Material _xrOverlayMaterial;

        private XRRenderOverlayUIModule() : base(1, 0)
        {
        }

        public override bool IsCreated()
        {
            // The module counts as created only once both the quad mesh and the overlay material
            // exist.
            return _quadMesh != null && _xrOverlayMaterial != null;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _quadMesh = GraphicsHelper.BuildQuadMesh(1, false, false, 1f, 1f, true, false);
            // The serialized _shader must be assigned before creation, since the material is built
            // from it.
            _xrOverlayMaterial = new Material(_shader);
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams,
            in CommandBufferDataPool commandBufferDataPool,
            ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            if (moduleParams.xrPass.enabled == false)
            {
                return true;
            }
            CommandBufferData commandBufferData = GetCommandBuffer(in moduleParams, in inputs[0]);

            var cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in commandBufferData);

            if (cmd == null)
            {
                return false;
            }

            RenderTargetIdentifier overlayUITarget = new RenderTargetIdentifier(Uniforms.OverlayUITextureProperty);

            // The UI texture is always 1920x1080 with a 24-bit depth buffer whatever the screen
            // size, the same 16:9 shape as the quad scale used below.
            var desc = new RenderTextureDescriptor(1920, 1080, RenderTextureFormat.ARGB32, 24);

            RenderTextureAllocator.GetTemporaryRT(cmd, Identifier, Uniforms.OverlayUITextureProperty, desc,
                false, FilterMode.Trilinear);


            cmd.SetRenderTarget(overlayUITarget);
            cmd.ClearRenderTarget(true, true, Color.clear);

            // The buffer is executed and cleared before DrawUIOverlay so the target binding and
            // clear recorded so far run ahead of the UI draw; single-pass is restarted afterwards
            // for the quad.
            moduleParams.xrPass.StopSinglePass(cmd);
            context.ExecuteCommandBuffer(cmd);
            cmd.Clear();
            context.DrawUIOverlay(moduleParams.camera);
            moduleParams.xrPass.StartSinglePass(cmd);

            // Exposed as a global texture under the same name so shaders drawing the quad can
            // sample it.
            cmd.SetGlobalTexture(Uniforms.OverlayUITextureProperty, overlayUITarget);
            cmd.SetRenderTarget(moduleParams.xrPass.renderTarget);

            var cameraRect = moduleParams.camera.rect;
            var xrViewport = moduleParams.xrPass.GetViewport(0);
            // Maps the camera's normalized rect into the first XR viewport: a camera rect of (0,
            // 0, 1, 1) on a viewport at (0, 0) of 2000x1000 covers the whole 2000x1000 area, while
            // a rect x of 0.5 would start at pixel 1000.
            var finalRect = new Rect(cameraRect.x * xrViewport.width + xrViewport.x,
                                     cameraRect.y * xrViewport.height + xrViewport.y,
                                     cameraRect.width * xrViewport.width,
                                     cameraRect.height * xrViewport.height);

            cmd.SetViewport(finalRect);
            cmd.SetViewProjectionMatrices(moduleParams.xrPass.GetViewMatrix(), moduleParams.xrPass.GetProjMatrix());
            // The quad sits 15 units along world forward from the camera position, not along the
            // camera's facing, unrotated and scaled to 16 by 9 units.
            cmd.DrawMesh(_quadMesh,
                                  Matrix4x4.TRS(moduleParams.camera.transform.position + Vector3.forward * 15f, Quaternion.identity, new Vector3(16, 9, 1)),
                                  _xrOverlayMaterial, 0, 0);

            // Released once the draw is recorded, since the texture is allocated again on every
            // execute.
            RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, Uniforms.OverlayUITextureProperty);
            return true;
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }
    }
}
