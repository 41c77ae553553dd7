/*
 * Pools fixed-size request slots that carry unmanaged data, on top of a GraphicsPoolAllocator.
 * Create sizes the pool and marks every slot Available. Launching a request allocates a slot,
 * marks it Executing and copies the data in; ResolveRequest frees the slot and marks it Available
 * again. The free and pending counts come straight from the allocator, and the pointers handed out
 * by a launch are what ResolveRequest takes back.
 */
namespace Drasario.Graphics
{
    using System.Runtime.CompilerServices;
    using UnityEngine;

    /// <summary>
    /// Generic container for request pooling at runtime.
    /// Uses a pool allocator
    /// </summary>
    public unsafe struct ResourceRequestContainer<T> where T:unmanaged
    {
        /// <summary>
        /// Available means the slot is free; Executing means it was launched and has not yet been
        /// resolved.
        /// </summary>
        public enum ResourceRequestState
        {
            Available, Executing
        }

        /// <summary>
        /// One pool slot, holding its state and a copy of the request data.
        /// </summary>
        public struct ResourceRequest
        {
            public ResourceRequestState state;
            public T data;

            /// <summary>
            /// Fills a request that was launched ahead (reserved); false when it is not executing.
            /// </summary>
            public bool TryLaunchRequest(in T requestData)
            {
                // Only a slot that a container launch has marked Executing can be filled; an
                // Available slot refuses the data.
                if (state != ResourceRequestState.Executing)
                    return false;

                data = requestData;
                return true;
            }
        }

        /// <summary>
        /// Slot storage. count keeps the capacity passed to Create rather than the number pending,
        /// and Dispose sets it to 0.
        /// </summary>
        GraphicsPoolAllocator<ResourceRequest> requests;
        public uint count;


        public static ResourceRequestContainer<T> Create(uint elementCount)
        {
            ResourceRequestContainer<T> container = new ResourceRequestContainer<T>();
            container.requests = GraphicsPoolAllocator<ResourceRequest>.Create(elementCount);
            container.count = elementCount;
            // Walks every slot through the memory pointer, so all elementCount slots start
            // Available with default data, whatever the allocator left there.
            for(int i = 0; i < elementCount; i++)
            {
                ResourceRequest* req = container.requests.memory + i ;
                req->state = ResourceRequestState.Available;
                req->data = default;
            }
            return container;
        }

        public static void Dispose(ref ResourceRequestContainer<T> container)
        {
            // After the pool is released, the zero count makes the container read as empty.
            GraphicsPoolAllocator<ResourceRequest>.Dispose(ref container.requests);
            container.count = 0;
        }

        /// <summary>
        /// Returns false with a null pointer when the pool is full.
        /// </summary>
        public static bool TryLaunchRequest(ref ResourceRequestContainer<T> container, in T data, out ResourceRequest* outPtr)
        {
            // Set before the space check so that the failure path still leaves a defined null.
            outPtr = null;
            if (GraphicsPoolAllocator<ResourceRequest>.HasSpace(container.requests))
            {
                outPtr = GraphicsPoolAllocator<ResourceRequest>.Allocate(ref container.requests);
                // Marking the slot Executing makes IsPending true for it, and the data is copied,
                // so the caller's value may change afterwards.
                outPtr->state = ResourceRequestState.Executing;
                outPtr->data = data;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same as the overload above but drops the slot pointer, so the slot has to be found later
        /// from GetFirstRequest.
        /// </summary>
        public static bool TryLaunchRequest(ref ResourceRequestContainer<T> container, in T data)
        {
            if (GraphicsPoolAllocator<ResourceRequest>.HasSpace(container.requests))
            {
                ResourceRequest* ptr = GraphicsPoolAllocator<ResourceRequest>.Allocate(ref container.requests);
                ptr->state = ResourceRequestState.Executing;
                ptr->data = data;
                return true;
            }
            return false;
        }

        public static bool HasSpace(in ResourceRequestContainer<T> container)
        {
            return GraphicsPoolAllocator<ResourceRequest>.HasSpace(container.requests);
        }

        /// <summary>
        /// Example: with 4 free slots, asking for 5 returns false.
        /// </summary>
        public static bool HasEnoughSpace(in ResourceRequestContainer<T> container, uint askedCount)
        {
            // Reads the allocator's free count directly; an askedCount of 0 is always true.
            return container.requests.allocator.freeCount >= askedCount;
        }


        public static uint FreeRequestCount(in ResourceRequestContainer<T> container)
        {
            return container.requests.allocator.freeCount;
        }

        public static uint PendingRequestCount(in ResourceRequestContainer<T> container)
        {
            // Counts every slot taken from the pool, whatever state value that slot holds.
            return GraphicsPoolAllocator<ResourceRequest>.AllocatedCount(container.requests);
        }

        /// <summary>
        /// Get the first request in the container. Might be not null
        /// </summary>
        /// <param name="container"></param>
        /// <returns></returns>
        public static ResourceRequest* GetFirstRequest(in ResourceRequestContainer<T> container)
        {
            // The base of the slot array, not necessarily a pending slot; callers step from it
            // with pointer arithmetic up to count and test each slot with IsPending.
            return container.requests.memory;
        }

        /// <summary>
        /// Return true if the request isn't done
        /// </summary>
        /// <returns>true or false</returns>
        public static bool IsPending(ResourceRequest* request)
        {
            // Expects a non-null slot pointer, since it is dereferenced directly.
            return request->state == ResourceRequestState.Executing ;
        }

        /// <summary>
        /// On a struct, these forwarders pass this by reference, so pool changes affect the
        /// variable they are called on; calling one on a copy would update only the copy.
        /// </summary>
        public uint PendingRequestCount() => PendingRequestCount(in this);

        public ResourceRequest* GetFirstRequest() => GetFirstRequest(in this);

        public void ResolveRequest(ResourceRequest* request) => ResolveRequest(ref this, request);

        /// <summary>
        /// Resolve the pending request
        /// </summary>
        public static void ResolveRequest(ref ResourceRequestContainer<T> container, ResourceRequest* request)
        {
            // A null request is ignored.
            if(request != null)
            {
                // After the slot goes back to the allocator, resetting it to Available makes
                // IsPending false and makes the slot's own TryLaunchRequest refuse it.
                GraphicsPoolAllocator<ResourceRequest>.Free(ref container.requests, request);
                request->state = ResourceRequestState.Available;
            }
        }
    }

}
