/*
 * Stores texture page requests in a fixed-capacity request container and orders the executing ones
 * for processing. Create allocates the container and two sort arrays of the same capacity.
 * SortRequest fills the first array with a weight and index for each executing request and sorts
 * it with the second as scratch, and Dispose frees all three.
 */
using Drasario.Streaming;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Profiling;

namespace Drasario.Graphics.StreamingVirtualTextures
{
    public unsafe struct StreamingVirtualTexturePageRequestContainer
    {
        /// <summary>
        /// One page request: the stack, mip and page offset it covers, the range of textures it
        /// loads, a pixel index and the frame it belongs to.
        /// </summary>
        public struct TexturePageRequest
        {
            public uint firstTexture;
            public uint textureCount;
            public uint frameIndex;
            public uint pixelIndex;
            public uint stackIndex;
            public uint mip;
            public uint offsetX;
            public uint offsetY;
        }

        public const uint MaxRequestFrameDuration = 300;

        public ResourceRequestContainer<TexturePageRequest> requests;

        /// <summary>
        /// Both arrays hold maxRequestCount entries, one per request the container can hold;
        /// tmpSortedRequest is only passed to the sort as its second buffer.
        /// </summary>
        public StreamingVirtualTextureHelper.SortEntry *sortedRequest;
        public StreamingVirtualTextureHelper.SortEntry *tmpSortedRequest;

        public struct SortedEntry
        {
            public uint weight;
            public uint index;
        }

        public static StreamingVirtualTexturePageRequestContainer Create(uint maxRequestCount)
        {
            StreamingVirtualTexturePageRequestContainer container;
            container.requests = ResourceRequestContainer<TexturePageRequest>.Create(maxRequestCount);
            container.sortedRequest = GraphicsUnsafeUtility.Malloc<StreamingVirtualTextureHelper.SortEntry>(maxRequestCount, Allocator.Persistent);
            container.tmpSortedRequest = GraphicsUnsafeUtility.Malloc<StreamingVirtualTextureHelper.SortEntry>(maxRequestCount, Allocator.Persistent);
            return container;
        }

        public static void Dispose(ref StreamingVirtualTexturePageRequestContainer container)
        {
            ResourceRequestContainer<TexturePageRequest>.Dispose(ref container.requests);

            if (container.sortedRequest != null)
            {
                GraphicsUnsafeUtility.Free(container.sortedRequest, Allocator.Persistent);
                container.sortedRequest = null;
            }

            if (container.tmpSortedRequest != null)
            {
                GraphicsUnsafeUtility.Free(container.tmpSortedRequest, Allocator.Persistent);
                container.tmpSortedRequest = null;
            }
        }

        public static uint SortRequest(ref StreamingVirtualTexturePageRequestContainer container)        
        {
            uint executingRequestCount = 0;
            var requests = ResourceRequestContainer<TexturePageRequest>.GetFirstRequest(in container.requests);
            for (uint requestIndex = 0; requestIndex < container.requests.count; ++requestIndex)
            {
                var request = &requests[requestIndex];
                if (request->state == ResourceRequestContainer<TexturePageRequest>.ResourceRequestState.Executing)
                {
                    // A frameIndex of uint.MaxValue gets the largest weight; otherwise the weight
                    // falls as the mip rises, so mip 0 scores 16 and mip 3 scores 13.
                    var weight = request->data.frameIndex == uint.MaxValue ? uint.MaxValue : (16 - request->data.mip);
                    container.sortedRequest[executingRequestCount++] = new StreamingVirtualTextureHelper.SortEntry
                    {
                        weight              = weight,
                        index               = requestIndex
                    };
                }
            }
            // Only the first executingRequestCount entries are filled and sorted; each entry's
            // index points back to the request's position in the container.
            StreamingVirtualTextureHelper.Sort(executingRequestCount, container.sortedRequest, container.tmpSortedRequest);
            return executingRequestCount;
        }
    }
}
