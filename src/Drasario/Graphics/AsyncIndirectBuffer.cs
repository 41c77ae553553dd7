/*
 * Wraps one GraphicsBuffer of indirect arguments behind static helpers that take the struct by in
 * or ref. Create either allocates a new buffer sized for count argument records of the chosen kind
 * or adopts an existing buffer, and Dispose releases whichever buffer is held. The producer and
 * consumer accessors both hand back that same buffer, so writers and readers of the arguments
 * share one GPU resource.
 */
using UnityEngine.Rendering;
using UnityEngine;
using System;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics
{
    public struct AsyncIndirectBuffer
    {
        public enum Type
        {
            Dispatch,
            DrawWithIndices,
            DrawWithoutIndices
        }

        /// <summary>
        /// For buffers built by the first Create this counts 4-byte elements, not argument records;
        /// for adopted buffers it is copied from the buffer itself.
        /// </summary>
        public int count;
        public int stride;

        private GraphicsBuffer consumer;

        public static AsyncIndirectBuffer Create(uint count, Type type)
        {
            uint indirectArgSize = 0;
            switch (type)
            {
                case Type.Dispatch:
                    indirectArgSize = (uint)UnsafeUtility.SizeOf<IndirectDispatchArguments>();
                    break;
                case Type.DrawWithIndices:
                    indirectArgSize = (uint)UnsafeUtility.SizeOf<IndirectDrawIndexedArguments>();
                    break;
                case Type.DrawWithoutIndices:
                    indirectArgSize = (uint)UnsafeUtility.SizeOf<IndirectDrawArguments>();
                    break;
                default:
                    throw new System.NotSupportedException();
            }

            var result = new AsyncIndirectBuffer();
            // Size in bytes is count times the argument struct size, divided by 4 to give uint
            // elements; e.g. two records of a 16-byte struct give 32 bytes, so 8 elements of
            // stride 4.
            result.consumer = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments,
                           (int)(count * indirectArgSize) / 4, sizeof(uint));

            result.consumer.name = "consumer";
            result.count = (int)(count * indirectArgSize) / 4;
            result.stride = sizeof(uint);

            return result;
        }

        /// <summary>
        /// Adopts the given buffer without copying it, so Dispose on the result disposes that
        /// buffer too.
        /// </summary>
        public static AsyncIndirectBuffer Create(GraphicsBuffer buffer)
        {
            AsyncIndirectBuffer asyncIndirectBuffer;
            asyncIndirectBuffer.count = buffer.count;
            asyncIndirectBuffer.stride = buffer.stride;
            asyncIndirectBuffer.consumer = buffer;
            return asyncIndirectBuffer;
        }

        /// <summary>
        /// False for a default or disposed struct, since consumer is then null.
        /// </summary>
        public static bool IsValid(in AsyncIndirectBuffer buffer)
            => buffer.consumer != null && buffer.consumer.IsValid();


        /// <summary>
        /// Taken by ref so nulling the field reaches the caller's copy, which makes a second call a
        /// no-op; other copies of the struct still point at the disposed buffer.
        /// </summary>
        public static void Dispose(ref AsyncIndirectBuffer buffer)
        {
            if (buffer.consumer != null)
            {
                buffer.consumer.Dispose();
                buffer.consumer = null;
            }
        }

        public static void PrepareForDraw(in AsyncIndirectBuffer buffer, CommandBuffer cmdBuffer)
        {

        }

        public static GraphicsBuffer GetProducerBuffer(in AsyncIndirectBuffer buffer)
        {
            return buffer.consumer;
        }

        public static GraphicsBuffer GetConsumerBuffer(in AsyncIndirectBuffer buffer)
        {
            return buffer.consumer;
        }

        public static ulong GetMemorySize(in AsyncIndirectBuffer buffer)
        {
            return GraphicsHelper.GetGraphicsBufferSize(buffer.consumer);
        }
    }
}
