using Unity.Collections;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public static partial class ClusterInstancingProceduralPlacement
    {
        /// <summary>
        /// Called when the instance count buffer of a processed request has been read back: the
        /// first uint holds the instance count written by the populate pass and the second the ID
        /// of the request it was run for. The instances are then handed to the instance streamer
        /// as a GPU batch that copies them from the request's instance buffer.
        /// </summary>
        private static unsafe void OnAsyncReadback(AsyncGPUReadbackRequest readback)
        {
            if (!IsValid() || readback.hasError)
            {
                return;
            }

            var data = readback.GetData<uint>();
            if (data.Length < 2)
            {
                return;
            }

            var instanceCount = data[0];
            var request = GetRequest(data[1]);
            if (request == null || request->state != RequestState.Processing)
            {
                return;
            }

            request->instanceCount = instanceCount;
            request->state = RequestState.Processed;

            if (instanceCount == 0 || !ClusterInstancing.IsValid())
            {
                // Nothing to upload: the GPU slot is given back at once.
                FinalizeRequest(request, false);
                return;
            }

            var desc = new ClusterInstanceStreamer.GPUBatchDescription
            {
                getData = (void*)(delegate*<void*, out NativeUnityResource.GraphicsBuffer, out uint, bool>)&GetProcessedRequestData,
                finalize = (void*)(delegate*<void*, bool, void>)&FinalizeRequest,
                handle = request,
            };

            var feedback = ClusterInstancing.AddGraphicsBufferInstanceBatch(in desc, instanceCount);
            if (feedback.result == ClusterInstanceStreamerCPU.FeedbackResult.Success)
            {
                request->batch = feedback.handle;
            }
            else
            {
                FinalizeRequest(request, false);
            }
        }
    }
}
