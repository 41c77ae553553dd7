/*
 * Builds a light-space occluder depth for shadow culling. A compute kernel first shrinks the
 * camera depth into a reduced texture, once per frame. One instanced cube per texel of that
 * texture is then drawn into a 64x64 depth target using the light's view and projection, and a mip
 * pyramid is built from the result. BeginExecute and EndExecute bracket each shadow cascade, and
 * the reduced depth texture is kept across cascades until EndExecute is told it is the last one.
 * The static cube mesh, material and indirect argument array are shared by every occluder.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Jobs;
using UnityEngine.Rendering;
using UnityEngine.Scripting.APIUpdating;
using Drasario.Graphics.Shadow;

namespace Drasario.Graphics
{
    public struct ClusterGenerateDepthOccluder
    {
        /// <summary>
        /// Built by the first Create that finds it null and then reused by every occluder.
        /// </summary>
        private static Mesh CubeMesh = null;
        private static Material CubeDrawMaterial = null;
        public const string DefaultDrawCubeShaderName = "Drasario/3D/DrawCubeOnDepth";
        public const string DefaultDepthOccluderShaderName = "GenerateDepthOccluder";
        public const string Identifier = nameof(ClusterGenerateDepthOccluder);

        /// <summary>
        /// Side length of the square reprojected depth target and its HiZ; log2(64) = 6 gives the
        /// HiZ mip count.
        /// </summary>
        public const int DepthWidthHeight = 64;
        
        public static class DrawCubeUniforms
        {
            public static int ReprojectionMatrix = Shader.PropertyToID("_ReprojectionMatrix");

            public static int ScreenPos = Shader.PropertyToID("_ScreenPos");

            public static int DepthHiZRT = Shader.PropertyToID("_DepthHiZRT");

            public static int ReprojectedDepth = Shader.PropertyToID("_ReprojectedDepth");

            public static int ReprojectedDepthHiZ = Shader.PropertyToID("_ReprojectedDepthHiZ");
        }

        public static class ComputeUniforms
        {
            public static int MipMapDepthRT = Shader.PropertyToID("_MipMapDepthRT");

            public static int FullResDepthTexture = Shader.PropertyToID("_FullResDepthTexture");

            public static int MipMapDepthRTSize = Shader.PropertyToID("_MipMapDepthRTSize");
            
            public static int MipMapMaxDepthRT = Shader.PropertyToID("_MipMapMaxDepthRT");
        }

        public static class Keywords
        {
            public static GlobalKeyword DrasarioUseShadowCasterOcclusionCulling = GlobalKeyword.Create("DRASARIO_USE_SHADOW_CASTER_OCCLUSION_CULLING");
        }
        
        public static class KernelNames
        {
            public static string GenerateDepthMipmap = "GenerateDepthMipmap";
        }
        
        /// <summary>
        /// The mesh and material are created only when null, so on later calls the passed draw
        /// shader does not replace the existing material. Both textures start Invalid, which makes
        /// the first BeginExecute generate the reduced depth.
        /// </summary>
        public static ClusterGenerateDepthOccluder Create(Shader drawCubeOnDepthShader, ComputeShader generateDepthMipMap, ComputeShader generateHiZ)
        {
            if (CubeMesh == null)
            {
                CubeMesh = GraphicsHelper.BuildCubeMesh(Vector3.zero, Vector3.one, true, false);
            }
            if (CubeDrawMaterial == null)
            {
                CubeDrawMaterial = new Material(drawCubeOnDepthShader);
                CubeDrawMaterial.enableInstancing = true;
            }

            ClusterGenerateDepthOccluder occluder = new ClusterGenerateDepthOccluder();
            occluder.generateDepthMipmapKernel = ComputeKernel.TryCreate(generateDepthMipMap, KernelNames.GenerateDepthMipmap);
            
            occluder.depthReprojectionHiZBuffer = HiZBuffer.Create(generateHiZ);
            
            // Five uints of 4 bytes give a 20-byte buffer with a 4-byte stride, the argument
            // layout DrawMeshInstancedIndirect reads.
            occluder.indirectCubeBuffer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, Args.Length * UnsafeUtility.SizeOf<uint>(), UnsafeUtility.SizeOf<uint>());
            occluder.indirectCubeBuffer.name = "indirectCubeBuffer";

            occluder.depthMipRT = RenderTextureData.Invalid;
            occluder.reprojectedDepthHiZRT = RenderTextureData.Invalid;
            
            return occluder;
        }

        private ComputeKernel generateDepthMipmapKernel;
        private HiZBuffer depthReprojectionHiZBuffer;
        private GraphicsBuffer indirectCubeBuffer;
        /// <summary>
        /// Static and shared by all occluders; only entries 0 and 1 are ever written, so start
        /// index, base vertex and start instance stay zero.
        /// </summary>
        private static uint[] Args = new uint[5];

        public RenderTextureData depthMipRT;
        public RenderTextureData reprojectedDepthHiZRT;

        /// <summary>
        /// Shrinks the camera depth to a sixteenth of its dynamic-resolution size and records the
        /// result in depthMipRT, which later drives both the cube instance count and the cube
        /// shader's sampling.
        /// </summary>
        private static void GenerateDepthMipmap(ref ClusterGenerateDepthOccluder occluder, CommandBuffer cmdBuffer, RenderTextureData cameraDepthRT)
        {
            Vector2Int cameraDepthSize = DynamicResolutionScaler.GetDRSSize(cameraDepthRT.Descriptor);

            // Integer division truncates, e.g. a 1920x1080 depth gives a 120x67 target.
            RenderTextureDescriptor desc =
                new RenderTextureDescriptor(cameraDepthSize.x / 16, cameraDepthSize.y / 16, GraphicsFormat.R32_SFloat, GraphicsFormat.None);
            desc.enableRandomWrite = true;
            occluder.depthMipRT = new RenderTextureData(ComputeUniforms.MipMapMaxDepthRT, desc, false);
            
            cmdBuffer.BeginSample("Generate Depth Mipmap");
            {
                // Allocated under the MipMapMaxDepthRT ID and held until EndExecute runs for the
                // last cascade.
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, ComputeUniforms.MipMapMaxDepthRT, desc, false, FilterMode.Trilinear);
                
                occluder.generateDepthMipmapKernel.SetComputeTextureParam(cmdBuffer, ComputeUniforms.FullResDepthTexture, cameraDepthRT.RenderTargetID);
                occluder.generateDepthMipmapKernel.SetComputeTextureParam(cmdBuffer, ComputeUniforms.MipMapDepthRT, occluder.depthMipRT.RenderTargetID);
                
                // The texel size comes from the full camera depth size, not from the reduced
                // target.
                cmdBuffer.SetComputeVectorParam(occluder.generateDepthMipmapKernel.ComputeShader, ComputeUniforms.MipMapDepthRTSize, cameraDepthSize.GetTextureTexelSize());

                // Width and height are already integers, so the dispatch launches one thread group
                // per reduced texel, 120x67 groups in the example above.
                int threadGroupsX = Mathf.CeilToInt(occluder.depthMipRT.Descriptor.width);
                int threadGroupsY = Mathf.CeilToInt(occluder.depthMipRT.Descriptor.height);
                occluder.generateDepthMipmapKernel.Dispatch(cmdBuffer, threadGroupsX, threadGroupsY, 1);
                
                cmdBuffer.EndSample("Generate Depth Mipmap");
            }
        }
        
        // https://developer.apple.com/documentation/metal/mtldispatchtype?language=objc
        // drawMeshInstancedIndirect : MTLDispatchTypeSerial 不同的绘制命令之间会等待前一个绘制完成后再开始执行下一个绘制
        // computeShader : MTLDispatchTypeConcurrent 不同的计算命令之间可以并发执行，如果存在相互依赖的计算任务，需要通过 memoryBarrier 确保资源可读状态
        public static void BeginExecute(ref ClusterGenerateDepthOccluder occluder, CommandBuffer cmdBuffer, ref ShadowRenderParameters shadowParameters)
        {
            cmdBuffer.BeginSample("Generate Camera Light Depth Reprojection");
            
            // Runs only while the reduced depth is invalid, i.e. on the first cascade after
            // EndExecute last reset it; later cascades reuse the texture and the arguments.
            if (!occluder.depthMipRT.IsValid)
            {
                GenerateDepthMipmap(ref occluder, cmdBuffer, shadowParameters.cameraDepth);

                uint argsCount = CubeMesh.GetIndexCount(0);
                Args[0] = argsCount;
                // One cube instance per reduced texel, e.g. 120 * 67 = 8040 instances.
                Args[1] = (uint)(occluder.depthMipRT.Descriptor.width * occluder.depthMipRT.Descriptor.height);
                occluder.indirectCubeBuffer.SetData(Args);
            }
            
            RenderTargetIdentifier renderTargetIdentifier = new RenderTargetIdentifier(DrawCubeUniforms.ReprojectedDepth);
            // Depth-only target with no color format, so the cube pass writes nothing but depth.
            RenderTextureDescriptor desc = new RenderTextureDescriptor(DepthWidthHeight, DepthWidthHeight, GraphicsFormat.None, GraphicsFormat.D32_SFloat, 1);
                
            cmdBuffer.BeginSample("Draw Cube On Light Space");
            {
                RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, DrawCubeUniforms.ReprojectedDepth, desc, false, FilterMode.Trilinear);

                cmdBuffer.SetRenderTarget(renderTargetIdentifier, 0);
                cmdBuffer.SetViewProjectionMatrices(shadowParameters.viewMatrix, shadowParameters.projectionMatrix);
                cmdBuffer.SetViewport(new Rect(0, 0, desc.width, desc.height));
                // Clears depth to 1.0 and leaves color alone, since there is no color buffer.
                cmdBuffer.ClearRenderTarget(true,false, Color.black, 1.0f);

                // The cube shader reads the reduced camera depth through this global.
                cmdBuffer.SetGlobalTexture(DrawCubeUniforms.DepthHiZRT, occluder.depthMipRT.RenderTargetID);
                
                Matrix4x4 invWorldView = shadowParameters.camera.worldToCameraMatrix.inverse;
                Matrix4x4 invProj = shadowParameters.camera.projectionMatrix.inverse;
                
                Matrix4x4 cameraToLightMatrix = GL.GetGPUProjectionMatrix(shadowParameters.projectionMatrix, true) * shadowParameters.viewMatrix;
                // Read right to left: camera clip space to camera view to world, then light view
                // and the light's GPU projection with renderIntoTexture set. This maps camera
                // depth samples into the light's clip space.
                cmdBuffer.SetGlobalMatrix(DrawCubeUniforms.ReprojectionMatrix, cameraToLightMatrix * invWorldView * invProj);
                // The zw components carry the reduced texture size, e.g. (0, 0, 120, 67).
                cmdBuffer.SetGlobalVector(DrawCubeUniforms.ScreenPos, new Vector4(0, 0, occluder.depthMipRT.Descriptor.width, occluder.depthMipRT.Descriptor.height));

                cmdBuffer.DrawMeshInstancedIndirect(CubeMesh, 0, CubeDrawMaterial,0, occluder.indirectCubeBuffer);
                
                cmdBuffer.EndSample("Draw Cube On Light Space");
            }
            
            // Two 16-bit float channels with 6 mips; autoGenerateMips is off because the pyramid
            // pass writes every level itself.
            RenderTextureDescriptor hiZDesc =
                new RenderTextureDescriptor(DepthWidthHeight, DepthWidthHeight, GraphicsFormat.R16G16_SFloat, GraphicsFormat.None, (int)math.log2(DepthWidthHeight));
            hiZDesc.enableRandomWrite = true;
            hiZDesc.autoGenerateMips = false;
            hiZDesc.useMipMap = true;
            
            RenderTextureAllocator.GetTemporaryRT(cmdBuffer, Identifier, DrawCubeUniforms.ReprojectedDepthHiZ, hiZDesc, false, FilterMode.Trilinear);
            // Kept on the struct so callers can bind the HiZ between BeginExecute and EndExecute.
            occluder.reprojectedDepthHiZRT = new RenderTextureData(DrawCubeUniforms.ReprojectedDepthHiZ, hiZDesc, false);
            
            cmdBuffer.BeginSample("HiZ Generation");
            {
                RenderTextureData reprojectData = new RenderTextureData(DrawCubeUniforms.ReprojectedDepth, desc, false);
                HiZBuffer.GenerateMipPyramid(in occluder.depthReprojectionHiZBuffer, cmdBuffer, reprojectData, occluder.reprojectedDepthHiZRT.RenderTargetID, occluder.reprojectedDepthHiZRT.Descriptor.width, occluder.reprojectedDepthHiZRT.Descriptor.height, occluder.reprojectedDepthHiZRT.Descriptor.mipCount, 0, 4, true);
                cmdBuffer.EndSample("HiZ Generation");
            }
            
            // The raw reprojected depth is released right after the pyramid is built, because only
            // the HiZ is used afterwards.
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, DrawCubeUniforms.ReprojectedDepth);
            
            cmdBuffer.BeginSample("Reset RT");
            {
                // Restores the shadow target, depth slice, matrices and viewport that the cube
                // pass replaced, so the caller's shadow drawing continues on its own target.
                RenderTargetIdentifier targetID =
                    new RenderTargetIdentifier(shadowParameters.renderTarget, 0, CubemapFace.Unknown, shadowParameters.renderTargetDepthSlice);
                cmdBuffer.SetRenderTarget(targetID);
                cmdBuffer.SetViewProjectionMatrices(shadowParameters.viewMatrix, shadowParameters.projectionMatrix);
                cmdBuffer.SetViewport(shadowParameters.pixelRect);
                
                cmdBuffer.EndSample("Reset RT");
                // Closes the outer sample opened at the top of BeginExecute.
                cmdBuffer.EndSample("Generate Camera Light Depth Reprojection");
            }
        }

        /// <summary>
        /// Call once after each BeginExecute. The HiZ is released every cascade, but the reduced
        /// depth only on the last, and marking it Invalid makes the next frame's first BeginExecute
        /// rebuild it.
        /// </summary>
        public static void EndExecute(ref ClusterGenerateDepthOccluder occluder, CommandBuffer cmdBuffer, bool isLastCascade)
        {
            if (isLastCascade)
            {
                RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, ComputeUniforms.MipMapMaxDepthRT);
                occluder.depthMipRT = RenderTextureData.Invalid;
            }
            RenderTextureAllocator.ReleaseTemporaryRT(cmdBuffer, Identifier, DrawCubeUniforms.ReprojectedDepthHiZ);
        }
        
        /// <summary>
        /// The kernel is reset to a default value, and the null check on the buffer means a second
        /// Dispose skips it.
        /// </summary>
        public static void Dispose(ref ClusterGenerateDepthOccluder occluder)
        {
            ComputeKernel.Dispose(ref occluder.generateDepthMipmapKernel);
            occluder.generateDepthMipmapKernel = new ComputeKernel();
            
            if (occluder.indirectCubeBuffer != null)
            {
                occluder.indirectCubeBuffer.Dispose();
                occluder.indirectCubeBuffer = null;
            }
        }
    }
}
