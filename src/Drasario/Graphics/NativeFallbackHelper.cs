/*
 * Chooses between the native Direct3D12 plugin and the Unity-only path, and wraps the operations
 * that differ between them. The native path is used only when the device is Direct3D12. Buffer
 * copies go through a GPU CopyBuffer when the whole buffer moves, otherwise through a compute
 * kernel that takes offsets and a count. Alignment and texture-size queries ask the plugin
 * natively, and otherwise return 1 or Unity's own mip-chain size.
 */
namespace Drasario.Graphics
{
    using static Unity.Mathematics.math;

    public static class NativeFallbackHelper
    {

        /// <summary>
        /// The native path is chosen only when the device is Direct3D12. The ForceUnity flag forces
        /// the Unity path even on Direct3D12.
        /// </summary>
        public static NativeFallbackType GetType(NativeFallbackFlags flags)
        {
            NativeFallbackType type = IsNativeSupported() ? NativeFallbackType.Native : NativeFallbackType.Unity;
            // ForceUnity wins over device support; without it, a Direct3D12 device selects Native.
            type = (flags & NativeFallbackFlags.ForceUnity) > 0 ? NativeFallbackType.Unity : type;
            return type;
        }

        public static void CopyBuffer(UnityEngine.Rendering.CommandBuffer cmdBuffer, in ComputeKernel kernel, UnityEngine.GraphicsBuffer source, uint sourceOffset, UnityEngine.GraphicsBuffer dest, uint destOffset, uint count, bool canUseCopy = true)
        {
            // If we do not need any kind of offset or all the buffers have similar count
            if (canUseCopy && sourceOffset == 0 && destOffset == 0 && count == source.count && dest.count == source.count)
            {
                cmdBuffer.CopyBuffer(source, dest);
                return;
            }

            // Offsets and count are in elements and are passed to the shader as ints.
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, CopyUniforms.SourceOffsetProperty, (int)sourceOffset);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, CopyUniforms.DestOffsetProperty, (int)destOffset);
            cmdBuffer.SetComputeIntParam(kernel.ComputeShader, CopyUniforms.CountProperty, (int)count);
            kernel.SetComputeBufferParam(cmdBuffer, CopyUniforms.SourceProperty, source);
            kernel.SetComputeBufferParam(cmdBuffer, CopyUniforms.RWDestProperty, dest);
            // Dispatches over count elements along x, using the kernel's ceiling division to cover
            // a remainder.
            kernel.CeilDispatch(cmdBuffer, (int)count, 1, 1);
        }

        public static class CopyUniforms
        {
            /// <summary>
            /// Shader property IDs are looked up once and reused by every kernel copy.
            /// </summary>
            public static readonly int SourceProperty = UnityEngine.Shader.PropertyToID("_Source");
            public static readonly int RWDestProperty = UnityEngine.Shader.PropertyToID("_RWDest");
            public static readonly int SourceOffsetProperty = UnityEngine.Shader.PropertyToID("_SourceOffset");
            public static readonly int DestOffsetProperty = UnityEngine.Shader.PropertyToID("_DestOffset");
            public static readonly int CountProperty = UnityEngine.Shader.PropertyToID("_Count");
        }

        public static uint GetBufferAlignment()
        {
            if (IsNativeSupported())
            {
                return NativeGraphicsPlugin.GetBufferAlignment();
            }

            // The Unity path imposes no extra alignment, so a value of 1 leaves sizes unchanged.
            return 1;
        }

        public static unsafe uint GetTextureSize(NativeGraphics.TextureDescription* desc)
        {
            if (IsNativeSupported())
            {
                return NativeGraphicsPlugin.GetTextureSize(desc);
            }

            // Off Direct3D12, the size comes from Unity's own mip-chain calculation for the given
            // width, height, format and mip count.
            return (uint)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipChainSize((int)desc->width, (int)desc->height, NativeGraphicsHelper.GetTextureFormat(desc->format), (int)desc->mipCount);
        }

        public static bool IsNativeSupported()
        {
			return UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
        }

		/// <summary>
		/// Copying buffers into textures is reported as supported only on the native Direct3D12
		/// path.
		/// </summary>
		public static bool IsCopyBufferToTextureSupported()
        {
			return IsNativeSupported();
		}
    }
}
