/*
 * Declares the entry points of a native graphics library and wraps its recorded commands for Unity
 * command buffers. Immediate calls (memory, buffer and texture creation, mapping, uploads) return
 * their result at once. The public copy and barrier methods instead call a private recorder and
 * pass the pointer it returns to Issue, which adds a plugin event carrying that pointer to the
 * command buffer.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Bindings to the native graphics plugin. Resource calls run at once on the native side; the
    /// calls that take a command buffer are recorded by the plugin and run when the engine reaches
    /// the plugin event in that buffer. Callers reach it only where NativeFallbackHelper reports
    /// native support (Direct3D 12).
    /// </summary>
    public static unsafe class NativeGraphicsPlugin
    {
        /// <summary>
        /// The library name DllImport resolves; every extern in the class binds to it.
        /// </summary>
        const string LibName = "NativeGraphicsPlugin";

        [DllImport(LibName)] public static extern void BeginFrame();
        [DllImport(LibName)] public static extern uint GetBufferAlignment();
        [DllImport(LibName)] public static extern uint GetTextureSize(NativeGraphics.TextureDescription* desc);
        /// <summary>
        /// Memory from here is what CreateBuffer takes together with an offset into it, whereas
        /// AllocateAndCreateBuffer takes a MemoryType and no Memory.
        /// </summary>
        [DllImport(LibName)] public static extern NativeGraphics.Memory AllocateMemory(uint size, NativeGraphics.MemoryType type, NativeGraphics.ResourceType resourceType);
        [DllImport(LibName)] public static extern void FreeMemory(NativeGraphics.Memory* memory);
        [DllImport(LibName)] public static extern NativeGraphics.Buffer CreateBuffer(NativeGraphics.Memory* memory, uint offset, uint count, uint stride, NativeGraphics.BufferUsageFlags usage, NativeGraphics.ResourceFlags flags, NativeGraphics.ResourceStageFlags initialState);
        [DllImport(LibName)] public static extern NativeGraphics.Buffer AllocateAndCreateBuffer(uint count, uint stride, NativeGraphics.BufferUsageFlags usage, NativeGraphics.ResourceFlags flags, NativeGraphics.MemoryType memoryType, NativeGraphics.ResourceStageFlags initialState);
        [DllImport(LibName)] public static extern NativeGraphics.Texture AllocateAndCreateTexture(NativeGraphics.TextureDescription* desc, NativeGraphics.ResourceStageFlags initialState);
        [DllImport(LibName)] public static extern void DisposeBuffer(NativeGraphics.Buffer* buffer);
        [DllImport(LibName)] public static extern void DisposeTexture(NativeGraphics.Texture* texture);
        /// <summary>
        /// Returns a CPU pointer for the given range; UnmapBuffer takes the same buffer, offset and
        /// size arguments.
        /// </summary>
        [DllImport(LibName)] public static extern void* MapBuffer(NativeGraphics.Buffer* buffer, uint offset, uint size);
        [DllImport(LibName)] public static extern void UnmapBuffer(NativeGraphics.Buffer* buffer, uint offset, uint size);
        [DllImport(LibName)] public static extern void UploadTextureData(NativeGraphics.Buffer* buffer, uint offset, NativeGraphics.TextureDescription* desc, uint firstMip, uint mipCount, void* data);

        // Render thread entry point, and the recorders: each copies its arguments into the plugin's
        // frame memory and returns the command that the event hands back to it.
        [DllImport(LibName)] static extern IntPtr GetRenderEventAndDataFunc();
        [DllImport(LibName)] static extern IntPtr RecordResourceBarrier(NativeGraphics.ResourceBarrier* barriers, uint count);
        [DllImport(LibName)] static extern IntPtr RecordCopyBuffer(NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.Buffer* dest, uint destOffset, uint size);
        [DllImport(LibName)] static extern IntPtr RecordCopyBufferToTexture(NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.TextureDescription* sourceDesc, NativeGraphics.Texture* dest, uint destLayer, uint destMip, uint destX, uint destY, uint destZ);
        [DllImport(LibName)] static extern IntPtr RecordCopyBufferToTextureMips(NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.Texture* dest, uint firstMip, uint mipCount, uint firstLayer, uint layerCount);
        [DllImport(LibName)] static extern IntPtr RecordCopyTextureToBuffer(NativeGraphics.Texture* source, NativeGraphics.Buffer* dest, uint firstMip, uint mipCount, uint firstLayer, uint layerCount);

        /// <summary>
        /// The event function is fetched on each call, the event ID marks the event as this
        /// plugin's, and the command pointer travels with it as the event's data.
        /// </summary>
        static void Issue(CommandBuffer cmdBuffer, IntPtr command)
        {
            cmdBuffer.IssuePluginEventAndData(GetRenderEventAndDataFunc(), NativeGraphicsHelper.UnityPluginEventID_NativeGraphicsPlugin, command);
        }

        /// <summary>
        /// The recorder runs now, on the calling thread, while the barriers take effect only when
        /// the command buffer executes.
        /// </summary>
        public static void ResourceBarrier(CommandBuffer cmdBuffer, NativeGraphics.ResourceBarrier* barriers, uint count)
            => Issue(cmdBuffer, RecordResourceBarrier(barriers, count));

        public static void CopyBuffer(CommandBuffer cmdBuffer, NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.Buffer* dest, uint destOffset, uint size)
            => Issue(cmdBuffer, RecordCopyBuffer(source, sourceOffset, dest, destOffset, size));

        /// <summary>
        /// Copies the smaller of the two buffers' byte sizes.
        /// </summary>
        public static void CopyEntireBuffer(CommandBuffer cmdBuffer, NativeGraphics.Buffer* source, NativeGraphics.Buffer* dest)
            => CopyBuffer(cmdBuffer, source, 0, dest, 0, Math.Min(NativeGraphicsHelper.GetBufferSize(in *source), NativeGraphicsHelper.GetBufferSize(in *dest)));

        /// <summary>
        /// Copies into one layer and mip of dest at destX, destY, destZ; a TextureDescription goes
        /// along with the source buffer and offset.
        /// </summary>
        public static void CopyBufferToTexture(CommandBuffer cmdBuffer, NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.TextureDescription* sourceDesc, NativeGraphics.Texture* dest, uint destLayer, uint destMip, uint destX, uint destY, uint destZ)
            => Issue(cmdBuffer, RecordCopyBufferToTexture(source, sourceOffset, sourceDesc, dest, destLayer, destMip, destX, destY, destZ));

        /// <summary>
        /// This overload copies a range of mips and layers starting at sourceOffset and takes no
        /// TextureDescription.
        /// </summary>
        public static void CopyBufferToTexture(CommandBuffer cmdBuffer, NativeGraphics.Buffer* source, uint sourceOffset, NativeGraphics.Texture* dest, uint firstMip, uint mipCount, uint firstLayer, uint layerCount)
            => Issue(cmdBuffer, RecordCopyBufferToTextureMips(source, sourceOffset, dest, firstMip, mipCount, firstLayer, layerCount));

        /// <summary>
        /// The reverse copy: a range of mips and layers of source goes into dest.
        /// </summary>
        public static void CopyTextureToBuffer(CommandBuffer cmdBuffer, NativeGraphics.Texture* source, NativeGraphics.Buffer* dest, uint firstMip, uint mipCount, uint firstLayer, uint layerCount)
            => Issue(cmdBuffer, RecordCopyTextureToBuffer(source, dest, firstMip, mipCount, firstLayer, layerCount));
    }
}
