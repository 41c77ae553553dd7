/*
 * Supporting types for a render pipeline graph. CommandBufferDataPool hands out reusable
 * CommandBuffer objects through small CommandBufferData handles that hold only a pool index:
 * callers register, look up by handle, unregister to free the slot, and finally dispose the pool.
 * GraphicsDataDescription records a graph value's type, whether it is optional, and its byte
 * stride. GraphicsDataBuffer is a bump allocator over one unmanaged block: CreateData copies a
 * value at the current offset and returns a handle holding that offset, GetData reads it back, and
 * Reset rewinds the whole block for reuse.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;
using Unity.Mathematics;

namespace Drasario.Graphics
{
    public struct CommandBufferData
    {
        /// <summary>
        /// Slot in CommandBufferDataPool.elements, or InvalidIndex (-1) after unregistering.
        /// </summary>
        public int                          index;
        public CommandBufferExecutionFlags  executionFlags;

        public const int InvalidIndex       = -1;
        /// <summary>
        /// default(CommandBufferData) has index 0, which is a valid slot, so Invalid is needed to
        /// express "no buffer".
        /// </summary>
        public static readonly CommandBufferData Invalid = new CommandBufferData()
        {
            index = InvalidIndex
        };
    }
    
    public struct CommandBufferDataPool
    {
        /// <summary>
        /// Number of slots ever filled (a high-water mark), not the number in use; slots below it
        /// may be free.
        /// </summary>
        public int                          elementCount;
        public CommandBufferDataPoolElement[] elements;

        public static CommandBufferDataPool Create(int count)
            => new CommandBufferDataPool()
            {
                elementCount    = 0,
                elements        = new CommandBufferDataPoolElement[count]
            };

        /// <summary>
        /// Fills never-used slots first. Once elementCount reaches the array length, it reuses the
        /// first slot whose Used flag is clear and renames that slot's existing CommandBuffer. Only
        /// if no slot is free does it double the array. Example: with 4 slots all in use, the array
        /// grows to 8, the new buffer takes index 4, and elementCount becomes 5.
        /// </summary>
        public static CommandBufferData RegisterCommandBuffer(ref CommandBufferDataPool pool, string name)
        {
            CommandBufferData output = new CommandBufferData()
            {
                index       = CommandBufferData.InvalidIndex,
                executionFlags = 0
            };
            int poolSize = pool.elements.Length;
            if (pool.elementCount >= poolSize)
            {
                for (int i = 0; i < poolSize; ++i)
                {
                    ref CommandBufferDataPoolElement e = ref pool.elements[i];
                    if ((e.flags & CommandBufferDataPoolElementFlags.Used) == 0)
                    {
                        output.index    = i;
                        e.flags         = CommandBufferDataPoolElementFlags.Used;
                        e.cmdBuffer.name = name;
                        break;
                    }
                }

                if (output.index == CommandBufferData.InvalidIndex)
                {
                    // Array.Copy keeps every existing element at the same index, so handles issued
                    // earlier still resolve.
                    CommandBufferDataPoolElement[] allocation = new CommandBufferDataPoolElement[poolSize * 2];
                    Array.Copy(pool.elements, allocation, poolSize);
                    pool.elements       = allocation;
                    // Set before the post-increment so the new element lands in the first slot
                    // past the copied ones.
                    pool.elementCount   = poolSize;

                    int elementCount = pool.elementCount++;
                    pool.elements[elementCount] = new CommandBufferDataPoolElement()
                    {
                        cmdBuffer       = new CommandBuffer() { name = name },
                        flags = CommandBufferDataPoolElementFlags.Used
                    };
                    output.index = elementCount;
                }
            }
            else
            {
                int elementCount = pool.elementCount++;
                pool.elements[elementCount] = new CommandBufferDataPoolElement()
                {
                    cmdBuffer   = new CommandBuffer() { name = name },
                    flags       = CommandBufferDataPoolElementFlags.Used
                };
                output.index = elementCount;
            }
           
            return output;
        }

        public static void UnregisterCommandBuffer(ref CommandBufferDataPool pool, ref CommandBufferData data) 
        {
            // Handles that are out of range or already invalid are ignored.
            if (data.index >= 0 && data.index < pool.elementCount)
            {
                ref var element = ref pool.elements[data.index];
                // Clears only the Used bit and keeps the CommandBuffer for reuse; the caller's
                // handle is reset so it no longer resolves.
                element.flags = (CommandBufferDataPoolElementFlags)((int)element.flags & (~(int)CommandBufferDataPoolElementFlags.Used));
                data.index = -1;
                return;
            }
        }

        public static CommandBuffer GetCommandBuffer(in CommandBufferDataPool pool, in CommandBufferData data)
        {
            // Returns null for an invalid index; for a freed slot it logs an error and returns
            // null.
            if (data.index >= 0 && data.index < pool.elementCount)
            {
                var e = pool.elements[data.index];
                if ((e.flags & CommandBufferDataPoolElementFlags.Used) == 0)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>($"CommandBufferDataPool", $"Trying to retrieve un unsuse element.");
                    return null;
                }
                return e.cmdBuffer;
            }
            return null;
        }

        public static void Dispose(ref CommandBufferDataPool pool)
        {
            if (pool.elements != null)
            {
                // Only the first elementCount slots can hold buffers, since slots above that were
                // never filled; clearing the flags also marks each slot as free.
                for (int i = 0; i < pool.elementCount; ++i )
                {
                    ref CommandBufferDataPoolElement element = ref pool.elements[i];
                    if (element.cmdBuffer != null)
                    {
                        element.cmdBuffer.Dispose();
                    }
                    element.flags = CommandBufferDataPoolElementFlags.None;
                    element.cmdBuffer = null;
                }
            }
        }
    }

    public struct GraphicsDataDescription 
    {
        public GraphicsDataType type;
        public bool             isOptional;

        /// <summary>
        /// Bytes that one value of this type occupies.
        /// </summary>
        public int              stride;

        /// <summary>
        /// GetStride does not handle Custom, so passing Custom here throws NotSupportedException;
        /// the other two constructors cover Custom.
        /// </summary>
        public GraphicsDataDescription(GraphicsDataType type, bool isOptional = false)
        {
            this.type       = type;
            this.stride     = GetStride(type);
            this.isOptional = isOptional;
        }

        public GraphicsDataDescription(int stride, bool isOptional)
        {
            this.type       = GraphicsDataType.Custom;
            this.stride     = stride;
            this.isOptional = isOptional;
        }

        /// <summary>
        /// Uses the stride of a GCHandle, for values held as a handle to a managed object.
        /// </summary>
        public GraphicsDataDescription(bool isOptional)
        {
            this.type       = GraphicsDataType.Custom;
            this.stride     = UnsafeUtility.SizeOf<System.Runtime.InteropServices.GCHandle>();
            this.isOptional = isOptional;
        }

        static int GetStride(GraphicsDataType type)
        {
            int stride = 0;
            switch (type) 
            {
                case GraphicsDataType.RenderTexture:
                    stride = UnsafeUtility.SizeOf<RenderTextureData>();
                break;
                case GraphicsDataType.SignedInteger:
                    stride = UnsafeUtility.SizeOf<int>();
                break;
                case GraphicsDataType.HalfScalar:
                    stride = UnsafeUtility.SizeOf<int>();
                break;
                case GraphicsDataType.Scalar:
                    stride = UnsafeUtility.SizeOf<float>();
                break;
                case GraphicsDataType.Vector2:
                    stride = UnsafeUtility.SizeOf<float2>();
                break;
                case GraphicsDataType.Vector2i:
                    stride = UnsafeUtility.SizeOf<int2>();
                break;
                case GraphicsDataType.Vector3:
                    stride = UnsafeUtility.SizeOf<float3>();
                break;
                case GraphicsDataType.Vector3i:
                    stride = UnsafeUtility.SizeOf<int3>();
                break;
                case GraphicsDataType.Vector4:
                    stride = UnsafeUtility.SizeOf<float4>();
                break;
                case GraphicsDataType.CommandBuffer:
                    stride = UnsafeUtility.SizeOf<CommandBufferData>();
                break;
                case GraphicsDataType.Boolean:
                    stride = UnsafeUtility.SizeOf<bool>();
                break;
                case GraphicsDataType.String:
                    stride = UnsafeUtility.SizeOf<int>();
                break;
                case GraphicsDataType.Fence:
                    stride = UnsafeUtility.SizeOf<GraphicsFence>();
                break;
                case GraphicsDataType.RendererList:
                    stride = UnsafeUtility.SizeOf<RendererList>();
                break;
                // Managed objects (GraphicsBuffer, AccelerationStructure, Module) are stored as
                // GCHandle-sized values.
                case GraphicsDataType.GraphicsBuffer:
                    stride = UnsafeUtility.SizeOf<GCHandle>();
                break;
                case GraphicsDataType.AccelerationStructure:
                    stride = UnsafeUtility.SizeOf<GCHandle>();
                break;
                case GraphicsDataType.Module:
                    stride = UnsafeUtility.SizeOf<GCHandle>();
                break;
                // Any other type, including Custom, throws.
                default: throw new NotSupportedException();
            }
            return stride;
        }
    }

    public struct GraphicsDataBuffer 
    {
        /// <summary>
        /// Offset of the next free byte, which is also the total number of bytes written since the
        /// last Reset.
        /// </summary>
        public int                  memoryAt;
        public int                  memorySize;

        public unsafe byte*         memory;

        /// <summary>
        /// The same allocator passed here must also be passed to Dispose.
        /// </summary>
        public unsafe static GraphicsDataBuffer Create(int bufferSize, Allocator allocator)
         => new GraphicsDataBuffer()
            {
                memorySize  = bufferSize,
                memory      = GraphicsUnsafeUtility.Malloc<byte>((uint)bufferSize, allocator),
                memoryAt    = 0
            };

        /// <summary>
        /// Takes a pointer so the struct is updated in place; the null check on memory makes a
        /// second call skip the free.
        /// </summary>
        public unsafe static void Dispose(GraphicsDataBuffer* buffer, Allocator allocator) 
        {
            buffer->memorySize = 0;
            if (buffer->memory != null) 
            {
                GraphicsUnsafeUtility.Free(buffer->memory, allocator);
                buffer->memory  = null;
            }
            buffer->memoryAt    = 0;
        }

        /// <summary>
        /// Rewinds without freeing or clearing, so later CreateData calls overwrite earlier values,
        /// and earlier handles fail GetData's offset check until memoryAt moves past them again.
        /// </summary>
        public unsafe static void Reset(GraphicsDataBuffer* buffer) 
        {
            buffer->memoryAt    = 0;
        }

        /// <summary>
        /// Copies value to memoryAt and advances by its exact size with no alignment padding: an
        /// int followed by a float4 land at offsets 0 and 4, and the next value starts at 20.
        /// </summary>
        public unsafe static GraphicsDataHandle CreateData<T>(GraphicsDataBuffer* buffer, T value) where T : unmanaged
        {
            GraphicsDataHandle output;
            int size            = UnsafeUtility.SizeOf<T>();
            T* dst              = (T*)(buffer->memory + buffer->memoryAt);
            UnsafeUtility.MemCpy(dst, &value, size);

            output.offset       = buffer->memoryAt;
            buffer->memoryAt    += size;
            return output;
        }

        public unsafe static T GetData<T>(GraphicsDataBuffer* buffer, in GraphicsDataHandle handle) where T : unmanaged
        {
            // Logs an error for -1, or for an offset at or past memoryAt, meaning beyond the data
            // written since the last Reset.
            if (handle.offset >= buffer->memoryAt || handle.offset == -1)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>($"GraphicsData", $"Incorrect data");
            }
            return *(T*)(buffer->memory + handle.offset);
        }
    }
}
