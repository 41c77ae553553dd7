/*
 * Collects area lights into a fixed-capacity native array and draws all of them with one instanced
 * procedural call. The static wrapper holds a single shared renderer, so Initialize has to run
 * before Add or Draw can store or draw anything. Add can run on several threads at once because
 * each caller reserves its slot with an atomic increment. Draw copies the filled entries into an
 * upload buffer, queues their transfer to video memory, binds them as the global _Instances buffer
 * and draws six vertices per light. Reset and Dispose both empty the list, and Dispose also frees
 * both buffers.
 */
using UnityEngine.Rendering;
using Unity.Mathematics;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;
using System.Threading;

namespace Drasario.Graphics
{
    public static class AreaLightsDrawer
    {
        /// <summary>
        /// Owns two resources: the element memory from the persistent allocator and the upload
        /// buffer. Both are created in Create and released in Dispose.
        /// </summary>
        public struct AreaLightsRenderer
        {
            public static class Uniforms
            {
                public static readonly int InstancesProperty = UnityEngine.Shader.PropertyToID("_Instances");
            }

            /// <summary>
            /// Sequential layout keeps the fields in declaration order. Draw copies these bytes
            /// unchanged into the upload buffer, whose stride is the size of this struct.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct InstanceData
            {
                public PackedTransform transform;
                public float3 color;
                public float2 size;
            }

            public UnityUploadBuffer materialBuffer;

            /// <summary>
            /// Can rise above elementMaxCount when concurrent AddLight calls overshoot, so readers
            /// clamp it with elementMaxCount before use.
            /// </summary>
            public int elementCount;
            public int elementMaxCount;
            public unsafe InstanceData* elements;


            /// <summary>
            /// Sizes the element array and the upload buffer for the same number of elements, and
            /// uses the struct size as the stride, so Draw's byte copy fits the buffer.
            /// </summary>
            public static unsafe AreaLightsRenderer Create(uint capacity)
            {              
                var renderer = new AreaLightsRenderer
                {
                    elementMaxCount = (int)capacity,
                    elementCount = 0,
                    elements = GraphicsUnsafeUtility.Malloc<InstanceData>(capacity, Unity.Collections.Allocator.Persistent),
                    materialBuffer = UnityUploadBuffer.Create(capacity, (uint)UnsafeUtility.SizeOf<InstanceData>(), GraphicsUploadBuffer.Flags.None)
                };
                return renderer;
            }

            /// <summary>
            /// The counts are zeroed first so AddLight and Draw treat the renderer as empty
            /// afterwards. Nulling the pointer means a repeated call does not free the element
            /// memory twice.
            /// </summary>
            public static unsafe void Dispose(ref AreaLightsRenderer renderer)
            {
                renderer.elementMaxCount = 0;
                renderer.elementCount = 0;

                if (renderer.elements != null)
                {
                    UnsafeUtility.Free(renderer.elements, Unity.Collections.Allocator.Persistent);
                    renderer.elements = null;
                }

                UnityUploadBuffer.Dispose(ref renderer.materialBuffer);
            }

            public static unsafe void AddLight(ref AreaLightsRenderer renderer, float4x4 localToWorldMatrix, float2 size, float3 color)
            {
                // Returns before allocation or once the array is full, so extra lights are dropped
                // without any signal.
                if (renderer.elements == null || renderer.elementCount >= renderer.elementMaxCount)
                {
                    return;
                }

                // NOTE: We can Interlock increment here because we know we won't be deallocating memory now
                int index = Interlocked.Increment(ref renderer.elementCount) - 1;
                // Two threads can both pass the earlier check while one slot is left. Each gets a
                // distinct index, and an index past capacity is skipped here even though the count
                // stays raised. Example: capacity 4, count 3, two callers get indices 3 and 4;
                // only slot 3 is written and the count becomes 5.
                if (index < renderer.elementMaxCount)
                {
                    renderer.elements[index] = new InstanceData
                    {
                        color = color,
                        size = size,
                        transform = PackedTransform.Create(localToWorldMatrix, false)
                    };
                }
            }

            /// <summary>
            /// Only the count is cleared; memory is kept and later AddLight calls overwrite the old
            /// entries.
            /// </summary>
            public static void Reset(ref AreaLightsRenderer renderer)
            {
                renderer.elementCount = 0;
            }

            public static unsafe void Draw(in AreaLightsRenderer renderer, UnityEngine.Material material, CommandBuffer cmdBuffer)
            {
                if (renderer.elementCount == 0)
                {
                    return;
                }

                // Clamps an overshot count back to capacity; for example count 5 with capacity 4
                // draws 4 instances.
                int elementCount = UnityEngine.Mathf.Min(renderer.elementCount, renderer.elementMaxCount);
                uint materialBufferSize = (uint)(elementCount * UnsafeUtility.SizeOf<InstanceData>());
                void* materialBufferPtr = UnityUploadBuffer.Map<InstanceData>(renderer.materialBuffer, 0, materialBufferSize);

                // Only the first elementCount entries are copied, so stale entries beyond them
                // never reach the GPU.
                UnsafeUtility.MemCpy(materialBufferPtr, renderer.elements, materialBufferSize);

                UnityUploadBuffer.Unmap<InstanceData>(renderer.materialBuffer, 0, materialBufferSize);
                // The transfer is recorded on the command buffer before the draw recorded below.
                UnityUploadBuffer.CopyToVideo(renderer.materialBuffer, cmdBuffer);

                cmdBuffer.SetGlobalBuffer(Uniforms.InstancesProperty, renderer.materialBuffer.videoMemoryBuffer);
                // Draws six vertices (two triangles) per light, with one instance per light. The
                // identity matrix is passed because each instance's transform is read from the
                // bound buffer.
                cmdBuffer.DrawProcedural(UnityEngine.Matrix4x4.identity, material, 0, UnityEngine.MeshTopology.Triangles, 6, elementCount);
            }
        }

        /// <summary>
        /// The one renderer behind every static call in this class.
        /// </summary>
        private static AreaLightsRenderer _renderer;

        public static void Initialize(uint capacity)
        {
            _renderer = AreaLightsRenderer.Create(capacity);
        }

        public static void Dispose()
        {
            AreaLightsRenderer.Dispose(ref _renderer);
        }

        public static void Reset()
        {
            AreaLightsRenderer.Reset(ref _renderer);
        }

        public static void Add(float4x4 localToWorldMatrix, float2 size, float3 color)
        {
            AreaLightsRenderer.AddLight(ref _renderer, localToWorldMatrix, size, color);
        }

        public static void Draw(CommandBuffer cmdBuffer, UnityEngine.Material material)
        {
            // Passed with the in modifier, so Draw reads the shared renderer and does not change
            // its count.
            AreaLightsRenderer.Draw(_renderer, material, cmdBuffer);
        }
    }
}
