/*
 * Manages mouse picking of cluster instances and the resulting selection. A request stores the
 * mouse position, a mode and a callback; UpdatePickingData marks it complete and queues an async
 * readback of a one-uint result buffer on the given command buffer. When the readback arrives, the
 * picked ID is applied to the selection list according to the stored mode. Up to 128 selected IDs
 * are then pushed to global shader properties, and the callback is invoked. Initialize must run
 * before UpdatePickingData so the result buffer exists, and Reset disposes it.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
using UnityEngine.Profiling;
using Drasario.Common;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Keeps one pending request and one selection list per picker instance.
    /// </summary>
    public class ClusterComponentPicker : IGraphicsComponent, IResetable
    {
        public static readonly IGraphicsComponent.Type Type = IGraphicsComponent.CreateType(nameof(ClusterComponentPicker));

        public static class Uniforms
        {
            public static readonly int ClusterPickedInstanceCountProperty = Shader.PropertyToID("_ClusterPickedInstanceCount");
            public static readonly int ClusterPickedInstancesProperty = Shader.PropertyToID("_ClusterPickedInstances");
        }

        /// <summary>
        /// shouldUpdate is set by Launch and cleared by Complete, so it tells callers whether a
        /// request is waiting to be read back.
        /// </summary>
        public struct PickerRequest
        {
            public Vector2 mousePosition;
            public PickerMode mode;
            public Action<int, List<float>, PickerMode> callback;
            public bool shouldUpdate;

            public static PickerRequest Launch(Vector2 mousePosition, PickerMode selectionMode, Action<int, List<float>, PickerMode> callback = null)
            {
                PickerRequest request = new PickerRequest();
                request.mousePosition = mousePosition;
                request.mode = selectionMode;
                request.shouldUpdate = true;
                request.callback = callback;

                return request;
            }

            public static void Complete(ref PickerRequest request)
            {
                request.shouldUpdate = false;
            }
        }

        public enum PickerMode
        {
            Single,
            Add,
            Remove,
        }

        /// <summary>
        /// Holds only the latest request; calling RequestPickingData again replaces an earlier one.
        /// </summary>
        PickerRequest _request;
        GraphicsBuffer _pickingResultBuffer;

        public PickerRequest Request
        {
            get { return _request; }
        }

        public GraphicsBuffer PickingResultBuffer
        {
            get { return _pickingResultBuffer; }
        }

        public void Initialize()
        {
            // Holds a single uint, the picked instance ID.
            _pickingResultBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));  
            _pickingResultBuffer.name = "pickingResultBuffer";     
        }

        public void RequestPickingData(Vector2 mousePosition, PickerMode selectionMode, Action<int, List<float>, PickerMode> callback)
        {
            _request = PickerRequest.Launch(mousePosition, selectionMode, callback);
        }

        /// <summary>
        /// The readback completes later, and OnPickingResultReadBack reads _request then, so a
        /// newer request made in between supplies the mode and callback that get used.
        /// </summary>
        public void UpdatePickingData(CommandBuffer commandBuffer)
        {
            PickerRequest.Complete(ref _request);
            commandBuffer.RequestAsyncReadback(_pickingResultBuffer, OnPickingResultReadBack);
        }

        void OnPickingResultReadBack(AsyncGPUReadbackRequest asyncGPUReadbackRequest)
        {
            Profiler.BeginSample(nameof(ClusterComponentPicker) + "." + nameof(OnPickingResultReadBack));

            // The uint is reinterpreted as int, so 0xFFFFFFFF (and any value of 0x80000000 or
            // above) becomes negative and clears the whole selection.
            var readbackData = asyncGPUReadbackRequest.GetData<uint>(0);
            int instanceID = (int)readbackData[0];
            if (instanceID < 0)
            {
                _selectedInstances.Clear();                
            }
            else
            {
                // The search has no break, so with duplicate IDs the last matching index is kept.
                int selectedIndex = -1;
                int n = _selectedInstances.Count;
                for (int i = 0; i < n; i++)
                {
                    if (_selectedInstances[i] == instanceID)
                    {
                        selectedIndex = i;
                    }
                }
                
                switch (_request.mode)
                {
                    case PickerMode.Single:
                        _selectedInstances.Clear();
                        _selectedInstances.Add(instanceID);
                        break;
                    case PickerMode.Add:
                        // Appends without checking selectedIndex, so adding an already selected ID
                        // stores it twice.
                        _selectedInstances.Add(instanceID);
                        break;
                    case PickerMode.Remove:
                        // A Remove for an ID that is not selected leaves the list unchanged.
                        if(selectedIndex >= 0 && selectedIndex < n)
                        {
                            _selectedInstances.RemoveAt(selectedIndex);
                        }
                        break;
                    default:
                        break;
                }
            }

            // Runs on the clear path too, which pushes a count of 0 to the shaders.
            UpdateSelection(_selectedInstances);

            // The callback receives the live selection list rather than a copy.
            if (_request.callback != null)
                _request.callback(instanceID, _selectedInstances, _request.mode);

            Profiler.EndSample();
        }

        /// <summary>
        /// Copies at most 128 IDs, e.g. 200 selected give a count of 128 and only the first 128 are
        /// visible to shaders. Slots past n keep older values, but the count property bounds what
        /// shaders read.
        /// </summary>
        public void UpdateSelection(List<float> selectedInstances)
        {
            int n = Mathf.Min(selectedInstances.Count, 128);
            for (int i = 0; i < n; i++)
            {
                _selectedInstancesGPUArray[i] = selectedInstances[i];
            }

            Shader.SetGlobalInt(Uniforms.ClusterPickedInstanceCountProperty, n);
            Shader.SetGlobalFloatArray(Uniforms.ClusterPickedInstancesProperty, _selectedInstancesGPUArray);
        }

        /// <summary>
        /// Always reports one active component.
        /// </summary>
        public int GetActiveComponentCount()
        {
            return 1;
        }

        /// <summary>
        /// Releases only the GPU buffer; the selection list and global shader values are left as
        /// they are.
        /// </summary>
        public void Reset()
        {
            if(_pickingResultBuffer != null)
            {
                _pickingResultBuffer.Dispose();
                _pickingResultBuffer = null;
            }
        }

        /// <summary>
        /// IDs are kept as floats to match the float array sent to shaders; integers above 16777216
        /// (2^24) are not all representable exactly as float.
        /// </summary>
        List<float> _selectedInstances = new List<float>(128);
        float[] _selectedInstancesGPUArray = new float[128];
    }
}
