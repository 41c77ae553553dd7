/*
 * Answers per-object visibility queries by testing world positions against a HiZ texture on the
 * GPU, with results coming back asynchronously. Query keys each target by hash into a fixed table
 * of 1024 slots that holds CPU state and a parallel GPU request array; it returns the last known
 * state, and Unknown on first sight. Each Execute first purges requests not queried for 10
 * rendered frames, then uploads requests up to the last live slot, dispatches the kernel and
 * queues a readback. OnAsyncReadBack then copies states back into the slots that match by hash.
 * The static `_Instance` is set on create and cleared on destroy, so Query reaches whichever
 * module was created last.
 */
using Drasario.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics
{
    public class VisibilityRequestModule : IGraphicsModule
    {
        public static readonly string Identifier = "Camera/VisibilityRequest";
        
        [SerializeField] private ComputeShader _computeShader;
        private ComputeKernel _kernel;

        // Requests
        private static readonly int _MaximumRequests = 1024;
        /// <summary>
        /// A request is purged once this many rendered frames pass without a Query renewing it.
        /// </summary>
        private static readonly int _PurgeFrameCount = 10;

        public enum State
        {
            Unknown,
            Visible,
            Hidden
        }

        /// <summary>
        /// Returns Unknown when no module is created.
        /// </summary>
        public static State Query(object target, Vector3 wsPosition)
        {
            if (_Instance != null)
            {
                return _Instance.InternalQuery(target, wsPosition);
            }
            return State.Unknown;
        }

        #region Internals

        // Internals
        private static class Uniforms
        {
            public static readonly int HiZProperty = Shader.PropertyToID("_HiZ");
            public static readonly int HiZTexelSizeProperty = Shader.PropertyToID("_HiZTexelSize");
            public static readonly int RequestBufferProperty = Shader.PropertyToID("_RequestBuffer");
            public static readonly int ResultBufferProperty = Shader.PropertyToID("_ResultBuffer");
        }

        struct GPURequest
        {
            public int hash;
            public Vector3 wsPosition;
        }

        /// <summary>
        /// An int, an enum and a Vector2 make this 16 bytes; the buffer stride is taken from its
        /// size.
        /// </summary>
        struct GPUResult
        {
            public int hash;
            public State state;
            private Vector2 unused;
        }

        /// <summary>
        /// CPU-side slot that shares its index with `_gpuRequests`. A hash of 0 marks a free slot.
        /// </summary>
        struct Request
        {
            public int hash;
            public int frameId;
            public State state;
        }

        private static readonly string _KernelName = "VisibilityRequest";
        private GPURequest[] _gpuRequests;
        private GraphicsBuffer _requestBuffer;
        private GraphicsBuffer _resultBuffer;
        
        private Request[] _requests;
        /// <summary>
        /// Counts occupied slots. These can be scattered with free holes between them, so scans
        /// stop after seeing this many.
        /// </summary>
        private int _requestsCount;
        private static VisibilityRequestModule _Instance = null;

        private VisibilityRequestModule()
            : base(2, 0)
        {
        }

        public override bool IsCreated()
        {
            if (!ComputeKernel.IsValid(in _kernel)) return false;
            return true;
        }

        protected override bool CreateInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            if (_computeShader == null) return false;
            // The static instance is published before the kernel is created.
            _Instance = this;
            _kernel = ComputeKernel.TryCreate(_computeShader, _KernelName);
            _gpuRequests = new GPURequest[_MaximumRequests];
            _requestBuffer = new(GraphicsBuffer.Target.Structured, _MaximumRequests, UnsafeUtility.SizeOf<GPURequest>());
            _requestBuffer.name = "requestBuffer";
            _resultBuffer = new(GraphicsBuffer.Target.Structured, _MaximumRequests, UnsafeUtility.SizeOf<GPUResult>());
            _resultBuffer.name = "resultBuffer";
            
            _requests = new Request[_MaximumRequests];
            _requestsCount = 0;
            return true;
        }

        protected override void DestroyInternal(ref CommandBufferDataPool commandBufferDataPool)
        {
            _Instance = null;
            ComputeKernel.Dispose(ref _kernel);
            _gpuRequests = null;
            GraphicsHelper.ReleaseGraphicsBuffer(ref _requestBuffer);
            GraphicsHelper.ReleaseGraphicsBuffer(ref _resultBuffer);
            _requests = null;
            _requestsCount = 0;
        }

        protected override bool ExecuteInternal(ref ScriptableRenderContext context, ref GraphicsCullingParams cullingParams, in CommandBufferDataPool commandBufferDataPool, ref GraphicsModuleParams moduleParams,
            GraphicsData[] inputs, ref GraphicsData[] outputs)
        {
            // With no live requests, no GPU work is recorded.
            if (_requestsCount <= 0) return true;
            
            RenderTextureData hiZ = IGraphicsModule.GetData<RenderTextureData>(in moduleParams, in inputs[0]);
            if (!hiZ.IsValid) return false;
            
            CommandBufferData cmdBufferData = IGraphicsModule.GetCommandBuffer(in moduleParams, in inputs[1]);
            CommandBuffer cmd = CommandBufferDataPool.GetCommandBuffer(in commandBufferDataPool, in cmdBufferData);
            if (cmd == null)
            {
                return false;
            }

            int count = 0;
            int i = 0;
            // The scan ends one past the last live slot it reached. With live slots 0, 5 and 9 and
            // a count of 3, `i` ends at 10. Purges lower `_requestsCount` during the loop.
            for (; i < _MaximumRequests && count < _requestsCount; i++)
            {
                if (_requests[i].hash == 0) continue;

                // Ages by frames since the last Query on this slot; 10 or more frames purges it.
                if (DrasarioRenderPipeline.RenderedFrameIndex - _requests[i].frameId >= _PurgeFrameCount)
                {
                    // Purging
                    _requests[i].hash = 0;
                    _gpuRequests[i].hash = 0;
                    _requestsCount--;
                }
                else
                {
                    count++;
                }
            }

            // `last` spans every live slot plus the free holes between them, whose hash of 0 is
            // sent along to the GPU.
            int last = i;
                
            if (_requestsCount <= 0) return true;
            
            cmd.BeginSample("VisibilityRequestModule");
            // Upload
            cmd.SetBufferData(_requestBuffer, _gpuRequests, 0, 0, last);
                    
            // Perform
            _kernel.SetComputeTextureParam(cmd, Uniforms.HiZProperty, hiZ.RenderTargetID);
            cmd.SetComputeVectorParam(_computeShader, Uniforms.HiZTexelSizeProperty, TextureHelper.GetTextureTexelSize(hiZ));
            _kernel.SetComputeBufferParam(cmd, Uniforms.RequestBufferProperty, _requestBuffer);
            _kernel.SetComputeBufferParam(cmd, Uniforms.ResultBufferProperty, _resultBuffer);
            // `last` is passed as the first dispatch dimension.
            _kernel.Dispatch(cmd, last, 1, 1);
                            
            // Download
            cmd.RequestAsyncReadback(_resultBuffer, UnsafeUtility.SizeOf<GPURequest>() * last, 0, OnAsyncReadBack);
            cmd.EndSample("VisibilityRequestModule");

            return true;
        }

        /// <summary>
        /// Results are matched by hash, not by index, so a slot purged or reused since the dispatch
        /// gets no stale state unless the hash matches. The null check covers a callback that
        /// arrives after DestroyInternal.
        /// </summary>
        private void OnAsyncReadBack(AsyncGPUReadbackRequest requestResult)
        {
            if (_requests == null) return;
            var dst = requestResult.GetData<GPUResult>();
            int resultCount = dst.Length;
            for (int i = 0; i < resultCount; i++)
            {
                var gpuResult = dst[i];
                if (gpuResult.hash == 0) continue;
                // Linear search through the live slots for each result; `count` stops the search
                // after every live slot is checked.
                for (int j = 0, count = 0; j < _MaximumRequests && count < _requestsCount; j++)
                {
                    if (_requests[j].hash == 0) continue;
                    if (gpuResult.hash == _requests[j].hash)
                    {
                        _requests[j].state = gpuResult.state;
                        break;
                    }
                    count++;
                }
            }
        }

        protected override void GetInputTypesInternal(ref NativeArray<GraphicsDataDescription> graphicsDataDescriptions, ref int count)
        {
            // The order sets the indexes that ExecuteInternal reads: 0 is the HiZ texture, 1 the
            // command buffer.
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.RenderTexture, false);
            graphicsDataDescriptions[count++] = new GraphicsDataDescription(GraphicsDataType.CommandBuffer, true);
        }

        protected override void GetOutputTypesInternal(ref NativeArray<GraphicsDataType> graphicsDataTypes, ref int count)
        {
        }

        #endregion

        /// <summary>
        /// Targets with equal hash codes share one slot and one state. Hash 0 is remapped to 1
        /// because 0 marks a free slot.
        /// </summary>
        private State InternalQuery(object target, Vector3 wsPosition)
        {
            int hash = target.GetHashCode();
            if (hash == 0) hash = 1;
            int foundCount = 0;
            int availableIndex = -1;
            int i = 0;
            // Finds an existing slot for this hash, and records the first free hole passed before
            // the live slots run out.
            for (; i < _MaximumRequests && foundCount < _requestsCount; i++)
            {
                if (_requests[i].hash == 0)
                {
                    if (availableIndex == -1)
                        availableIndex = i;
                    continue;
                }

                // A known target renews its age and position for the next dispatch, and returns
                // the state from the last readback.
                if (hash == _requests[i].hash)
                {
                    _requests[i].frameId = DrasarioRenderPipeline.RenderedFrameIndex;
                    _gpuRequests[i].wsPosition = wsPosition;
                    return _requests[i].state;
                }
                foundCount++;
            }

            // With no hole found, the new request takes the slot just past the live ones scanned.
            if (availableIndex == -1)
                availableIndex = i;

            if (_requestsCount >= _MaximumRequests)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>(GetType().Name, $"Reached maximum requests count");
                return State.Unknown;
            }

            // A new request reads Unknown until a readback carrying its hash arrives.
            _requests[availableIndex].hash = hash;
            _requests[availableIndex].state = State.Unknown;
            _requests[availableIndex].frameId = DrasarioRenderPipeline.RenderedFrameIndex;
            _gpuRequests[availableIndex].hash = hash;
            _gpuRequests[availableIndex].wsPosition = wsPosition;
            _requestsCount++;
            
            return State.Unknown;
        }
    }
}
