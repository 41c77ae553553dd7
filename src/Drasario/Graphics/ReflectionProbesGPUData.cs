/*
 * Keeps a CPU array of per-probe shader entries mirrored in a structured GraphicsBuffer, sorted by
 * importance (box volume) so the smallest boxes come first. Register adds or updates a probe's
 * entry and returns its GPU handle, and Unregister removes an entry while keeping the order;
 * changes stay on the CPU, marked dirty. Update then uploads the whole array, binds it and the
 * live count as shader globals, and submits at once. Create must come before any of these, and
 * capacity is the quality's maximum atlas node count.
 */
using Drasario.Common;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Unity.Collections;

namespace Drasario.Graphics
{
    public class ReflectionProbesGPUData
    {
        bool _isReady;
        GraphicsBuffer _probesDataBuffer;
        NativeArray<ReflectionProbesGPUData.Data> _probesData;
        int _probesCount;
        bool _areProbesDataModified;
        /// <summary>
        /// Scratch block of the same capacity, allocated in Create and freed in Destroy.
        /// </summary>
        unsafe Data* _tmpProbesData = null;
        
        /// <summary>
        /// Static, so handles keep increasing across all instances and Create calls; the first
        /// handle is 1, so -1 never matches an entry.
        /// </summary>
        static int _currentHandle;
        
        public int ProbeCount => _probesCount;
        public ulong TotalMemory => GraphicsHelper.GetGraphicsBufferSize(_probesDataBuffer);
        /// <summary>
        /// Setting it also marks the data dirty, so the next Update re-uploads and sets it true
        /// again.
        /// </summary>
        public bool IsReady { get => _isReady; set { _isReady = value; _areProbesDataModified = true; } }
        
        public static class Uniforms
        {
            public static readonly int GlobalReflectionProbesData = UnityEngine.Shader.PropertyToID("drasario_GlobalReflectionProbesData");
            public static readonly int GlobalReflectionProbesCount = UnityEngine.Shader.PropertyToID("drasario_GlobalReflectionProbesCount");
        }
        
        public unsafe struct Data
        {
            public float4 viewport;
            public float3 wsCenter;
            public float sphereRadius;
            public float4 wsAxisX;
            public float4 wsAxisY;
            public float4 wsAxisZ;
            public float4x4 worldToBoxProjectionMatrix;
            public float3 wsPosition;
            public float blendDistance;
            public float importance;
            public float useParallaxCorrection;
            public int handle;
            public float unused;
            
            /// <summary>
            /// Byte size of one entry, used as the GraphicsBuffer stride and for the scratch
            /// allocation.
            /// </summary>
            public static readonly int Stride = sizeof(ReflectionProbesGPUData.Data);
            
            /// <summary>
            /// Compares every field except unused.
            /// </summary>
            public bool Equals(ref ReflectionProbesGPUData.Data data)
            {
                return viewport.Equals(data.viewport) &&
                    wsCenter.Equals(data.wsCenter) &&
                    sphereRadius == data.sphereRadius &&
                    wsAxisX.Equals(data.wsAxisX) &&
                    wsAxisY.Equals(data.wsAxisY) &&
                    wsAxisZ.Equals(data.wsAxisZ) && 
                    worldToBoxProjectionMatrix.Equals(data.worldToBoxProjectionMatrix) &&
                    wsPosition.Equals(data.wsPosition) &&
                    blendDistance == data.blendDistance &&
                    importance == data.importance &&
                    useParallaxCorrection == data.useParallaxCorrection &&
                    handle == data.handle;
            }
        }
        
        /// <summary>
        /// The buffer, array and scratch block all hold AtlasMaximumNodeCount entries; the dirty
        /// flag makes the first Update upload the empty set.
        /// </summary>
        public unsafe void Create(ReflectionProbesQuality quality)
        {
            _probesDataBuffer = new (GraphicsBuffer.Target.Structured, quality.AtlasMaximumNodeCount, Data.Stride) { name = "probesDataBuffer" };
            _probesData = new (quality.AtlasMaximumNodeCount, Allocator.Persistent);
            _tmpProbesData = (Data*)UnsafeUtility.Malloc(quality.AtlasMaximumNodeCount * Data.Stride, UnsafeUtility.AlignOf<Data>(), Allocator.Persistent);
            _probesCount = 0;
            _areProbesDataModified = true;
        }

        public unsafe void Destroy()
        {
            if (_probesDataBuffer != null)
            {
                _probesDataBuffer.Dispose();
                _probesDataBuffer = null;
            }
            
            if (_probesData.IsCreated)
            {
                _probesData.Dispose();
            }

            if (_tmpProbesData != null)
            {
                UnsafeUtility.Free(_tmpProbesData, Allocator.Persistent);
                _tmpProbesData = null;
            }
            
            _probesCount = 0;
        }

        /// <summary>
        /// Entries past the live count are uploaded too; the count global limits what shaders read.
        /// The command buffer is executed, submitted and cleared here, so anything recorded on it
        /// earlier goes out with this submit.
        /// </summary>
        public void Update(ScriptableRenderContext context, CommandBuffer commandBuffer)
        {
            if (_areProbesDataModified)
            {
                commandBuffer.SetBufferData(_probesDataBuffer, _probesData);
                commandBuffer.SetGlobalBuffer(Uniforms.GlobalReflectionProbesData, _probesDataBuffer);
                commandBuffer.SetGlobalInteger(Uniforms.GlobalReflectionProbesCount, _probesCount);
                context.ExecuteCommandBuffer(commandBuffer);
                context.Submit();
                commandBuffer.Clear();
                _areProbesDataModified = false;
                _isReady = true;
            }
        }

        /// <summary>
        /// Writes the probe's GPU entry for its atlas viewport and returns its GPU handle: a known
        /// handle updates its entry, otherwise a new handle is given (or -1 when the buffer is
        /// full). Entries stay ordered by importance, smallest box first.
        /// </summary>
        public int Register(ScriptableRenderContext context, CommandBuffer cmdBuffer, in ReflectionProbeData probe, int gpuHandle, UnityEngine.Vector4 viewport)
        {
            int index = -1;
            for (int id = 0; id < _probesCount; ++id)
            {
                if (_probesData[id].handle == gpuHandle)
                {
                    index = id;
                    break;
                }
            }

            // An unknown handle, -1 included, gets a new entry at the end unless the array is
            // full; in that case nothing changes and -1 is returned.
            if (index < 0)
            {
                if (_probesCount >= _probesData.Length)
                    return -1;
                gpuHandle = ++_currentHandle;
                index = _probesCount++;
            }

            Data probeData = ComputeProbeData(probe, gpuHandle, viewport);
            _probesData[index] = probeData;

            // Insertion step: the entry moves to its place in importance order.
            while (index > 0 && _probesData[index - 1].importance > probeData.importance)
            {
                _probesData[index] = _probesData[index - 1];
                _probesData[--index] = probeData;
            }
            // The second loop handles an updated entry whose box grew. For importances 8, 27, 64
            // and a new 30 at index 3, the first loop moves it down once, giving 8, 27, 30, 64;
            // equal importances never swap, since both tests are strict.
            while (index < _probesCount - 1 && _probesData[index + 1].importance < probeData.importance)
            {
                _probesData[index] = _probesData[index + 1];
                _probesData[++index] = probeData;
            }

            _areProbesDataModified = true;
            return gpuHandle;
        }

        public bool NeedRecreate(ReflectionProbesQuality quality)
        {
            return _probesDataBuffer == null || _probesDataBuffer.count != quality.AtlasMaximumNodeCount;
        }

        /// <summary>
        /// Shifts later entries down one place, so importance order holds; an unknown handle logs
        /// an error and changes nothing.
        /// </summary>
        public void Unregister(int handle)
        {
            int searchIndex = this.FindProbeID(handle);
            if (searchIndex < 0)
                return;
            for (int i = searchIndex; i < _probesCount - 1; ++i)
            {
                _probesData[i] = _probesData[i + 1];
            }
            --_probesCount;
            _areProbesDataModified = true;
        }

        int FindProbeID(int handle)
        {
            for (int id = 0; id < _probesCount; ++id)
            {
                if (_probesData[id].handle == handle) return id;
            }
            IDrasarioLogger.LogError<GraphicsLogTag>("ReflectionProbesGPUData", "Unexpected Error");
            return -1;
        }

        /// <summary>
        /// Half extents are grown by the blend distance on every axis and stored in the w of each
        /// world axis, and the sphere radius is their length. Size (2, 4, 4) with blend 1 gives (2,
        /// 3, 3) and a radius of √22 ≈ 4.69.
        /// </summary>
        static Data ComputeProbeData(in ReflectionProbeData probe, int handle, UnityEngine.Vector4 viewport)
        {
            Data probeData = new Data();
            probeData.handle = handle;
            probeData.viewport = viewport;
            // Importance is the box volume at full size, without the blend distance.
            probeData.importance = probe.size.x * probe.size.y * probe.size.z;
            probeData.blendDistance = probe.blendDistance;

            float3 posWS = probe.localToWorldMatrix.c3.xyz;
            Quaternion rotationWS = ((Matrix4x4)probe.localToWorldMatrix).rotation;
            probeData.wsCenter = posWS + (float3)(rotationWS * (Vector3)probe.center);
            float3 size = probe.size * 0.5f + (float3)Vector3.one * probe.blendDistance;
            probeData.sphereRadius = UnityEngine.Mathf.Sqrt(Vector3.Dot(size, size));
            probeData.wsAxisX.xyz = rotationWS * Vector3.right;
            probeData.wsAxisX.w = size.x;
            probeData.wsAxisY.xyz = rotationWS * Vector3.up;
            probeData.wsAxisY.w = size.y;
            probeData.wsAxisZ.xyz = rotationWS * Vector3.forward;
            probeData.wsAxisZ.w = size.z;
            probeData.useParallaxCorrection = probe.isParallaxCorrected ? 1.0f : 0.0f;

            // Without parallax correction the matrix and wsPosition stay zero and
            // useParallaxCorrection is 0.
            if (probe.isParallaxCorrected)
            {
                probeData.worldToBoxProjectionMatrix = (Matrix4x4)probe.localToBoxProjectionMatrix * Matrix4x4.Inverse((UnityEngine.Matrix4x4)probe.localToWorldMatrix);
                probeData.wsPosition = posWS;
            }
            return probeData;
        }
        
        /// <summary>
        /// For non-negative importance, the float's bit pattern read as a uint sorts in the same
        /// order as the float itself.
        /// </summary>
        static unsafe uint GetSortedWeight(Data* probeData, ref CPURadixSort sort)
        {
            return math.asuint(probeData->importance);
        }
    }
}
