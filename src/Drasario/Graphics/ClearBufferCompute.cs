/*
 * Wraps one compute shader with three kernels: one fills a GraphicsBuffer with an integer, one
 * fills a 2D render texture, and one copies a range between two GraphicsBuffers. All work is
 * recorded into a CommandBuffer instead of running at once. Create looks the kernels up, IsValid
 * must hold before any Execute overload is used, and Dispose releases all three. Each Execute
 * overload first sets its integer uniforms on the shared shader, then binds its resources on its
 * own kernel, then dispatches over the element count or texel size.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    public struct ClearBufferCompute
    {
        public static class Uniforms
        {
            /// <summary>
            /// Property IDs are resolved once in static initializers, so each Execute call passes
            /// ints instead of hashing strings.
            /// </summary>
            public static int BufferProperty = Shader.PropertyToID("_Buffer");
            public static int RWBufferProperty = Shader.PropertyToID("_RWBuffer");
            public static int RWTextureProperty = Shader.PropertyToID("_RWTexture2D");
            public static int ClearValueProperty = Shader.PropertyToID("_ClearValue");

            /// <summary>
            /// The count and offsets are in 32-bit elements, not bytes; the copy overload divides
            /// its byte arguments by 4 before setting them.
            /// </summary>
            public static int IntCountProperty = Shader.PropertyToID("_IntCount");
            public static int IntSrcOffsetProperty = Shader.PropertyToID("_IntSrcOffset");
            public static int IntDstOffsetProperty = Shader.PropertyToID("_IntDstOffset");


            /// <summary>
            /// Only the texture overload sets these; they hold the descriptor's width and height.
            /// </summary>
            public static int WidthProperty = Shader.PropertyToID("_Width");
            public static int HeightProperty = Shader.PropertyToID("_Height");
        }

        public const string DefaultComputeShaderName = "ClearBuffer";

        public ComputeKernel bufferKernel;
        public ComputeKernel textureKernel;
        public ComputeKernel copyBufferKernel;

        public static class KernelName
        {
            public const string ClearBuffer = "ClearBuffer";
            public const string ClearTexture = "ClearTexture";
            public const string CopyBuffer = "CopyBuffer";
        }


        public static ClearBufferCompute Create(ComputeShader shader)
        {
            // IsValid reports whether all three lookups resolved. The buffer kernel is looked up
            // with DefaultComputeShaderName, whose value equals KernelName.ClearBuffer.
            return new ClearBufferCompute
            {
                bufferKernel = ComputeKernel.TryCreate(shader, DefaultComputeShaderName),
                textureKernel = ComputeKernel.TryCreate(shader, KernelName.ClearTexture),
                copyBufferKernel = ComputeKernel.TryCreate(shader, KernelName.CopyBuffer)
            };
        }

        public static bool IsValid(in ClearBufferCompute clear)
        {
            return ComputeKernel.IsValid(clear.bufferKernel) && ComputeKernel.IsValid(clear.textureKernel) &&
                   ComputeKernel.IsValid(clear.copyBufferKernel);
        }

        public static void Execute(in ClearBufferCompute clear, CommandBuffer cmdBuffer, GraphicsBuffer source,
            int srcOffsetInBytes, GraphicsBuffer dest, int dstOffsetInBytes,
            int sizeInBytes)
        {
            var compute = clear.copyBufferKernel;
            // Integer division turns bytes into 32-bit elements and drops any remainder:
            // sizeInBytes 1030 gives count 257, so 1028 bytes are covered, and a 6-byte offset
            // becomes element 1.
            int count = sizeInBytes / 4;
            int srcOffset = srcOffsetInBytes / 4;
            int dstOffset = dstOffsetInBytes / 4;
            // Int params are set on the shader rather than on a kernel, so all three kernels share
            // them; each overload sets every one it uses before dispatching.
            cmdBuffer.SetComputeIntParam(compute.ComputeShader, Uniforms.IntCountProperty, count);
            cmdBuffer.SetComputeIntParam(compute.ComputeShader, Uniforms.IntSrcOffsetProperty, srcOffset);
            cmdBuffer.SetComputeIntParam(compute.ComputeShader, Uniforms.IntDstOffsetProperty, dstOffset);
            compute.SetComputeBufferParam(cmdBuffer, Uniforms.BufferProperty, source);
            compute.SetComputeBufferParam(cmdBuffer, Uniforms.RWBufferProperty, dest);
            // CeilDispatch receives the element count rather than a thread-group count.
            compute.CeilDispatch(cmdBuffer, count);
        }

        public static void Execute(in ClearBufferCompute clear, CommandBuffer cmdBuffer, GraphicsBuffer buffer,
            int clearValue)
        {
            // Covers the whole buffer: 100 elements with stride 12 make 1200 bytes, so size is 300
            // ints.
            int size = buffer.count * buffer.stride / 4;
            cmdBuffer.SetComputeIntParam(clear.bufferKernel.ComputeShader, Uniforms.ClearValueProperty, clearValue);
            cmdBuffer.SetComputeIntParam(clear.bufferKernel.ComputeShader, Uniforms.IntCountProperty, size);
            clear.bufferKernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWBufferProperty, buffer);
            clear.bufferKernel.CeilDispatch(cmdBuffer, size);
        }

        public static void Execute(in ClearBufferCompute clear, CommandBuffer cmdBuffer, RenderTextureData tex,
            int clearValue)
        {
            cmdBuffer.SetComputeIntParam(clear.textureKernel.ComputeShader, Uniforms.ClearValueProperty, clearValue);
            cmdBuffer.SetComputeIntParam(clear.textureKernel.ComputeShader, Uniforms.WidthProperty,
                tex.Descriptor.width);
            cmdBuffer.SetComputeIntParam(clear.textureKernel.ComputeShader, Uniforms.HeightProperty,
                tex.Descriptor.height);

            clear.textureKernel.SetComputeTextureParam(cmdBuffer, Uniforms.RWTextureProperty, tex.RenderTargetID);
            // Two-dimensional dispatch over the full descriptor size; no dynamic-resolution
            // scaling is applied here.
            clear.textureKernel.CeilDispatch(cmdBuffer, new Vector2Int(tex.Descriptor.width, tex.Descriptor.height));
        }

        public static void Dispose(ref ClearBufferCompute clear)
        {
            // Taken by ref so the disposed kernel state is written back into the caller's struct.
            ComputeKernel.Dispose(ref clear.bufferKernel);
            ComputeKernel.Dispose(ref clear.textureKernel);
            ComputeKernel.Dispose(ref clear.copyBufferKernel);
        }
    }
}
