using System.Linq;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Graphics.Quality;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

using Drasario.Graphics.ClusterInstancing;

using Unity.Mathematics;

namespace Drasario.Graphics.ProceduralPlacement
{
    public static class ClusterInstancingProceduralDensityMapStreamer
    {
        public struct DensityMap
        {
            public enum State
            {
                Unloaded,
                Loaded
            }

            // below the state, we can store memory on the fly for process / unprocess
            public State state;
            public int layerCount;

            public unsafe int* layerRefCounts;
            public unsafe ClusterInstancingProceduralPlacement.RequestHandle* layerRequests;

            /// <summary>
            /// Returns the number of cameras using the layer after the call. A camera already in
            /// the list is not counted twice, and when every slot is full the count is returned
            /// unchanged, with an error logged.
            /// </summary>
            public unsafe int AddCamera(int layerIndex, int cameraId)
            {
                // We add a new reference camera in the tile, so we can evaluate if the tile can be processed or not
                var freeListIndex = -1;
                var currentRefCount = 0;
                var cameraIdPresent = -1;

                // The loop scans all slots with no early exit, so the count is complete and the
                // last free slot found is the one reused.
                for (int i = 0; i < MAX_LAYER_CAMERA_REF_COUNT; i++)
                {
                    var refCamera = layerRefCounts[layerIndex * MAX_LAYER_CAMERA_REF_COUNT + i];
                    if (refCamera == INVALID_CAMERA_ID)
                    {
                        freeListIndex = i;
                    }
                    else if (refCamera == cameraId)
                    {
                        cameraIdPresent = i;
                        currentRefCount++;
                    }
                    else
                    {
                        currentRefCount++;
                    }
                }

                // Do not add a camera if it's already present, it can happen when going through multiple lods per camera
                if (cameraIdPresent != -1)
                {
                    return currentRefCount;
                }

                if (freeListIndex == -1)
                {
                    IDrasarioLogger.LogError<GraphicsLogTag>(GetType().ToString(), "Can't insert a camera on Procedural request, maybe there is too much camera on the scene ?");
                    return currentRefCount;
                }

                layerRefCounts[layerIndex * MAX_LAYER_CAMERA_REF_COUNT + freeListIndex] = cameraId;

                // We return the new ref count
                return currentRefCount + 1;
            }

            /// <summary>
            /// Returns the number of cameras left on the layer. An ID that is not present leaves
            /// the slots unchanged and returns the current count.
            /// </summary>
            public unsafe int RemoveCamera(int layerIndex, int cameraId)
            {
                // Remove camera from the density map layer camera list
                var freeListIndex = -1;
                var currentRefCount = 0;

                for (int i = 0; i < MAX_LAYER_CAMERA_REF_COUNT; i++)
                {
                    var refCamera = layerRefCounts[layerIndex * MAX_LAYER_CAMERA_REF_COUNT + i];
                    if (refCamera == cameraId)
                    {
                        freeListIndex = i;
                        currentRefCount++;
                    }
                    else if (refCamera != INVALID_CAMERA_ID)
                    {
                        currentRefCount++;
                    }
                }

                if (freeListIndex == -1)
                {
                    return currentRefCount;
                }

                layerRefCounts[layerIndex * MAX_LAYER_CAMERA_REF_COUNT + freeListIndex] = INVALID_CAMERA_ID;

                return currentRefCount - 1;
            }
        }

        // Number of camera tolerated by layer
        public const int MAX_LAYER_CAMERA_REF_COUNT = 8;
        /// <summary>
        /// Marks a free slot, so real camera IDs must never be -1.
        /// </summary>
        public const int INVALID_CAMERA_ID = -1;

        public struct DensityMapKey
        {
            public short tileX;
            public short tileY;
            public short lodLevel;
        }

        /// <summary>
        /// One entry per tile and LOD. The per-layer memory inside each entry is allocated with the
        /// Persistent allocator.
        /// </summary>
        private static GraphicsUnsafeHash<DensityMapKey, DensityMap> _loadedHashElements;

        public static void Initialize()
        {
            // The whole store only works between Initialize and Reset; every call on it checks
            // IsValid first.
            _loadedHashElements = GraphicsUnsafeHash<DensityMapKey, DensityMap>.Create(4096, 4096, Allocator.Persistent);
        }

        public static void Reset()
        {
            GraphicsUnsafeHash<DensityMapKey, DensityMap>.Dispose(ref _loadedHashElements);
            _loadedHashElements = default;
        }


        // Return if stream is enabled
        public static bool IsValid()
        {
            return GraphicsUnsafeHash<DensityMapKey, DensityMap>.IsValid(in _loadedHashElements);
        }

        //Load Map selection from indexes
        public static unsafe void AddLoadedDensity(short tileX, short tileY, short lodLevel)
        {
            if (!IsValid())
            {
                return;
            }

            DensityMapKey densityMapKey = new DensityMapKey
            {
                tileX = tileX,
                tileY = tileY,
                lodLevel = lodLevel,
            };

            // AddUniqueElement returns the existing entry for a key already in the store. The
            // state is checked first so that adding the same tile twice can be detected.
            GraphicsUnsafeHash<DensityMapKey, DensityMap>.AddUniqueElement(ref _loadedHashElements, &densityMapKey, out DensityMap* densityMap);

            if (densityMap->state != DensityMap.State.Unloaded)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>("ClusterInstancingDensityMapStreamer", "Trying to add a DensityMap that was already added previously");
            }

            densityMap->state = DensityMap.State.Loaded;

            // The layer count is taken when the tile is loaded. If the layer buffer changes
            // afterwards, the stored layerCount no longer matches it.
            var layerCount = ClusterInstancingProceduralPlacement.populate.layerBuffer.count;

            // Allocate memory for both the request handle and the camera reference count
            densityMap->layerCount = layerCount;
            densityMap->layerRequests = GraphicsUnsafeUtility.Malloc<ClusterInstancingProceduralPlacement.RequestHandle>((uint)layerCount, Allocator.Persistent);
            densityMap->layerRefCounts = GraphicsUnsafeUtility.Malloc<int>((uint)(layerCount * MAX_LAYER_CAMERA_REF_COUNT), Allocator.Persistent);

            for (int i = 0; i < layerCount; ++i)
            {
                for (int j = 0; j < MAX_LAYER_CAMERA_REF_COUNT; j++)
                {
                    densityMap->layerRefCounts[MAX_LAYER_CAMERA_REF_COUNT * i + j] = INVALID_CAMERA_ID;
                }

                densityMap->layerRequests[i] = ClusterInstancingProceduralPlacement.RequestHandle.Invalid;
            }
        }

        private static ulong PackPlacementData(short layerId, short tileX, short tileY, short lodLevel)
        {
            // Each field takes 16 bits: tileX in bits 0-15, tileY in 16-31, lodLevel in 32-47,
            // layerId in 48-63. For example, tileX 3, tileY 5, lod 1, layer 2 packs to
            // 0x0002_0001_0005_0003. A negative short sign-extends when cast to ulong and sets the
            // higher bits too.
            return (ulong)tileX | ((ulong)tileY << 16) | ((ulong)lodLevel << 32) | ((ulong)layerId << 48);
        }

        public static void UnpackPlacementData(ulong data, out short layerIndex, out short tileX, out short tileY, out short lodLevel)
        {
            // Casting each masked 16-bit field back to short brings back the original signed value
            // for tileX, tileY and lodLevel.
            tileX = (short)(data & 0xFFFF);
            tileY = (short)((data >> 16) & 0xFFFF);
            lodLevel = (short)((data >> 32) & 0xFFFF);
            layerIndex = (short)((data >> 48) & 0xFFFF);
        }
    }
}
