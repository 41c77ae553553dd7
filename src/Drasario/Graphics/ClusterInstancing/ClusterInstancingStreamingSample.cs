/*
 * Streams the instances of one ClusterInstancingInstanceData asset into ClusterInstancing in
 * fixed-size batches, one batch per AddInstanceBatch call. OnEnable sizes a feedback slot for
 * every batch and a staging array of one batch. Each add copies the next slice of instances into
 * that array, registers it and keeps the returned feedback. RemoveInstanceBatch and OnDisable
 * later pass the feedback's handle back to remove the batch. _instanceOffset and _batchIndex
 * advance together and go back to zero on every enable and disable.
 */
using Drasario.Common;
using System;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{      
    /// <summary>
    /// Unity runs OnEnable and OnDisable in edit mode as well, so batches are added and removed
    /// without entering play mode.
    /// </summary>
    [UseLegacyInspector]
    [ExecuteInEditMode]
    [RequireComponent(typeof(ClusterInstancingLoader))]
    public class ClusterInstancingStreamingSample : MonoBehaviour
    {
        [SerializeField]
        ClusterInstancingInstanceData _instanceData;

        /// <summary>
        /// Sizes the staging array and the GPU buffer in OnEnable, so a change takes effect only at
        /// the next enable.
        /// </summary>
        [SerializeField]
        int _instancePerBatch = 10;

        /// <summary>
        /// Slot in _feedbacks of the batch RemoveInstanceBatch drops; it must be below the number
        /// of batches added so far.
        /// </summary>
        [SerializeField]
        int _instanceBatchIndexToRemove = 0;

        /// <summary>
        /// Serialized copy of _batchIndex, so the number of added batches shows in the inspector.
        /// </summary>
        [SerializeField]
        int _currentBatchCount = 0;

        /// <summary>
        /// Position in _instanceData.instances of the first instance not yet added; each add moves
        /// it forward by that batch's count.
        /// </summary>
        uint _instanceOffset;
        /// <summary>
        /// Number of batches added, which is also the next free slot in _feedbacks; removing a
        /// batch never lowers it.
        /// </summary>
        int _batchIndex;
        
        CommandBuffer _cmdBuffer;
        /// <summary>
        /// One entry per batch; Success means the handle still refers to a registered batch.
        /// </summary>
        ClusterInstanceStreamerCPU.Feedback[] _feedbacks;
        
        NativeUnityResource.GraphicsBuffer _instancesBuffer;
        /// <summary>
        /// Reused for every batch, so after a short last batch (10, 10, then 5) entries 5 to 9
        /// still hold the second batch, which is why the count is passed with it.
        /// </summary>
        ClusterInstance[] _instances;
        
        UnityEngine.GraphicsBuffer _matrixCountBuffer;
        /// <summary>
        /// Single-element array holding the instance count of the batch being added.
        /// </summary>
        uint[] _matrixCount;

        void OnEnable()
        {
            // Without instance data nothing is allocated, so the other handlers find null arrays.
            if (_instanceData == null || _instanceData.instances == null || _instanceData.instances.Length == 0)
                return;

            // Ceiling division: 25 instances with 10 per batch gives 3 batches.
            var batchCount = (_instanceData.instances.Length + _instancePerBatch - 1) / _instancePerBatch;

            // A re-enable restarts from the first instance and the first feedback slot.
            _instanceOffset = 0;
            _batchIndex = 0;
            _cmdBuffer = new CommandBuffer();
            _feedbacks = new ClusterInstanceStreamerCPU.Feedback[batchCount];

            // Buffer and staging array hold one batch, so the last batch may be partial.
            UnityEngine.GraphicsBuffer buffer = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured, _instancePerBatch, UnsafeUtility.SizeOf<ClusterInstance>());
            buffer.name = "ClusterInstanceMatrices";
            _instancesBuffer = NativeUnityResource.GraphicsBuffer.Create(buffer);
            _instances = new ClusterInstance[_instancePerBatch];

            _matrixCountBuffer = new UnityEngine.GraphicsBuffer(UnityEngine.GraphicsBuffer.Target.Structured, 1, sizeof(uint));
            _matrixCountBuffer.name = "matrixCountBuffer";
            _matrixCount = new uint[1];            
            _currentBatchCount = 0;
        }

        void OnDisable()
        {
            // Batches are only removed while ClusterInstancing is valid; otherwise the feedbacks
            // are just dropped.
            if (_feedbacks != null && ClusterInstancing.IsValid())
            {
                // Only slots below _batchIndex were ever filled.
                for (int i = 0; i < _batchIndex && i < _feedbacks.Length; ++i)
                {
                    if (_feedbacks[i].result == ClusterInstanceStreamerCPU.FeedbackResult.Success)
                    {
                        ClusterInstancing.RemoveInstanceBatch(_feedbacks[i].handle);
                        _feedbacks[i].result = ClusterInstanceStreamerCPU.FeedbackResult.Failed;
                    }
                }
            }

            _instanceOffset = 0;
            _batchIndex = 0;

            if (_cmdBuffer != null)
            {
                _cmdBuffer.Dispose();
                _cmdBuffer = null;
            }
            _feedbacks = null;
                        
            if (NativeUnityResource.GraphicsBuffer.IsValid(in _instancesBuffer))
            {
                NativeUnityResource.GraphicsBuffer.Dispose(ref _instancesBuffer);
                // Reset to default after disposal so the field no longer holds the released
                // buffer.
                _instancesBuffer = default(NativeUnityResource.GraphicsBuffer);
            }

            _instances = null;

            if (_matrixCountBuffer != null)
            {
                _matrixCountBuffer.Dispose();
                _matrixCountBuffer = null;
            }
            _matrixCount = null;
            _currentBatchCount = 0;
        }

        [ShowMethod]
        public void AddInstanceBatch()
        {
            // Also returns when OnEnable allocated nothing.
            if (_instanceData == null || _feedbacks == null)
                return;

            // _feedbacks is null when OnEnable found no data.
            if (_batchIndex >= _feedbacks.Length)
            {
                // Every batch is already added; further calls do nothing until the component is
                // enabled again.
                return;
            }

            // The last batch takes the remainder: 25 instances at 10 per batch gives 10, 10, 5.
            _matrixCount[0] = (uint)math.min(_instancePerBatch, _instanceData.instances.Length - _instanceOffset);

            // Copies only this batch's instances into the front of the staging array.
            Array.Copy(_instanceData.instances, _instanceOffset, _instances, 0, _matrixCount[0]);

            // Post-increment stores the feedback in the current slot, then moves to the next one.
            _feedbacks[_batchIndex++] = ClusterInstancing.AddArrayInstanceBatchWithCount(in _instances, _matrixCount[0]);

            _instanceOffset += _matrixCount[0];

            _currentBatchCount = _batchIndex;
        }

        /// <summary>
        /// Removing leaves _batchIndex and _instanceOffset as they are, so AddInstanceBatch never
        /// adds a removed batch again.
        /// </summary>
        [ShowMethod] public void RemoveInstanceBatch()
        {
            // Only batches already added can be removed.
            if (_instanceBatchIndexToRemove >= _batchIndex || _instanceBatchIndexToRemove >= _feedbacks.Length)
                return;

            // Taken by reference so that setting the result writes into the array.
            ref var feedback = ref _feedbacks[_instanceBatchIndexToRemove];
            if (feedback.result != ClusterInstanceStreamerCPU.FeedbackResult.Success)
                return;

            ClusterInstancing.RemoveInstanceBatch(_feedbacks[_instanceBatchIndexToRemove].handle);

            // Marked Failed so a second remove of the same batch returns early.
            feedback.result = ClusterInstanceStreamerCPU.FeedbackResult.Failed;
        }
    }
}
