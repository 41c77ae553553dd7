/*
 * Describes one typed entry in a GraphicsDataBuffer: the handle returned by the buffer, the byte
 * stride of the stored value, and flags for validity, auto-disposal, keep-alive and managed
 * storage. CreateData stores an unmanaged value directly, while CreateManagedData stores a
 * GCHandle to a class object. GetData reads the value back only while the entry is marked valid.
 * Dispose releases what the entry owns and then clears its flags, so later reads return default
 * values.
 */
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
    public struct GraphicsData
    {
        private static readonly string Identifier = "GraphicsData";

        public GraphicsDataType type;
        public bool autoDispose;
        public bool valid;
        public bool keepAlive;
        public bool isManaged;
        public GraphicsDataHandle handle;
        public int stride;
        
        public GraphicsData(GraphicsDataType type)
        {
            this.type = type;
            valid = false;
            keepAlive = false;
            autoDispose = false;
            isManaged = false;
            // An offset of -1 marks a handle that does not yet refer to any slot in the buffer.
            handle = new GraphicsDataHandle();
            handle.offset = -1;
            stride = 0;
        }
        
        public static unsafe T GetData<T>(in GraphicsData data, GraphicsDataBuffer* buffer) where T : unmanaged
        {
            if (data.valid)
            {
                return GraphicsDataBuffer.GetData<T>(buffer, in data.handle);
            }

            // Entries that are not valid, including disposed ones, yield default(T) instead of
            // reading the buffer.
            return new T();
        }

        public static unsafe GraphicsData CreateData<T>(GraphicsDataBuffer* buffer, GraphicsDataType type,
            T value) where T : unmanaged
        {
            var newData = new GraphicsData(type);
            newData.handle = GraphicsDataBuffer.CreateData(buffer, value);
            newData.valid = true;
            newData.stride = UnsafeUtility.SizeOf<T>();
            return newData;
        }

        public static unsafe GraphicsData CreateManagedData<T>(GraphicsDataBuffer* buffer, GraphicsDataType type,
            T value) where T : class
        {
            // A Normal handle keeps the object alive until Dispose reads the handle back and calls
            // Free on it.
            var handle = GCHandle.Alloc(value, GCHandleType.Normal);
            var newData = new GraphicsData(type);
            newData.handle = GraphicsDataBuffer.CreateData(buffer, handle);
            newData.valid = true;
            newData.isManaged = true;
            newData.stride = UnsafeUtility.SizeOf<GCHandle>();
            return newData;
        }

        public static unsafe void Dispose(ref GraphicsData data, GraphicsDataBuffer* buffer,
            in CommandBufferDataPool pool)
        {
            // Release RT in case
            if (data.autoDispose && data.type == GraphicsDataType.RenderTexture)
            {
                var texData = GetData<TemporaryRTData>(in data, buffer);
                var cmd = CommandBufferDataPool.GetCommandBuffer(in pool, in texData.cmdBuffer);
                Drasario.Graphics.RenderTextureAllocator.ReleaseTemporaryRT(cmd, Identifier, texData.rt.SafeNameID);
            }

            if (data.isManaged)
            {
                var handle = GetData<GCHandle>(in data, buffer);
                handle.Free();
            }

            // The flags are cleared only after the render texture and the GCHandle have been
            // handled, because GetData returns default once valid is false.
            data.type = GraphicsDataType.None;
            data.valid = false;
            data.autoDispose = false;
            data.isManaged = false;
        }

        public static GraphicsData Preserve(ref GraphicsData data)
        {
            // The returned copy keeps the previous keepAlive value; only the caller's entry is
            // marked to be kept alive.
            var copyOfData = data;
            data.keepAlive = true;
            return copyOfData;
        }
    }
}
