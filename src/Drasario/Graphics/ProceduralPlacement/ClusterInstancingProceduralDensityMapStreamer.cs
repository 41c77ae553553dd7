/*
 * Tracks density map tiles, keyed by tile X, tile Y and LOD, and drives procedural placement
 * requests for each placement layer of each tile. AddLoadedDensity gives a tile, for each layer, a
 * request handle and eight camera slots in unmanaged memory, and RemoveLoadedDensity resolves
 * those requests and frees that memory. ProcessRequests runs once per camera and uses the camera
 * slots as a reference count, so a layer's request stays alive while any camera is in range; it
 * then populates waiting requests through the tile streamer's callbacks. Each request carries its
 * layer and tile packed into one ulong, which the populate step uses to find the tile again.
 * Initialize must run first, because every entry point returns early while the hash is not
 * created.
 */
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
        /// <summary>
        /// Per-tile record stored by value in the hash. The tile owns both pointers:
        /// AddLoadedDensity allocates layerCount handles and layerCount ×
        /// MAX_LAYER_CAMERA_REF_COUNT ints, and RemoveLoadedDensity frees them. Layer i uses camera
        /// slots i×8 to i×8+7, and INVALID_CAMERA_ID marks a free slot.
        /// </summary>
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
            /// Scans all eight slots of the layer, counting the occupied ones and remembering the
            /// last free one. A camera already present changes nothing and the count is returned;
            /// otherwise it goes into the last free slot. Example: slots {5, -1, 7, -1, -1, -1, -1,
            /// -1} and camera 9 give a count of 2 and free index 7, so slot 7 becomes 9 and the
            /// result is 3. With no free slot the error is logged and the count comes back
            /// unchanged.
            /// </summary>
            public unsafe int AddCamera(int layerIndex, int cameraId)
            {
                // We add a new reference camera in the tile, so we can evaluate if the tile can be processed or not
                var freeListIndex = -1;
                var currentRefCount = 0;
                var cameraIdPresent = -1;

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
            /// Counts the occupied slots, clears the slot holding cameraId if there is one, and
            /// returns how many remain. ProcessRequests reads 0 as no camera using the layer and
            /// resolves its request. Example: with slots {4, 6, rest -1}, removing 4 returns 1 and
            /// then removing 6 returns 0. A camera that is not present leaves the count unchanged.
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
        /// Marks a free camera slot.
        /// </summary>
        public const int INVALID_CAMERA_ID = -1;

        /// <summary>
        /// Hash key for one tile at one LOD; the same three values, together with the layer index,
        /// are packed into each request's user data.
        /// </summary>
        public struct DensityMapKey
        {
            public short tileX;
            public short tileY;
            public short lodLevel;
        }

        private static GraphicsUnsafeHash<DensityMapKey, DensityMap> _loadedHashElements;

        public static void Initialize()
        {
            // Persistent allocation, so the hash lives until Reset disposes it.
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

            // AddUniqueElement returns a pointer to the tile's entry whether it is new or already
            // there; an entry that is already Loaded only raises a warning and is then set up
            // again below.
            GraphicsUnsafeHash<DensityMapKey, DensityMap>.AddUniqueElement(ref _loadedHashElements, &densityMapKey, out DensityMap* densityMap);

            if (densityMap->state != DensityMap.State.Unloaded)
            {
                IDrasarioLogger.LogWarning<GraphicsLogTag>("ClusterInstancingDensityMapStreamer", "Trying to add a DensityMap that was already added previously");
            }

            densityMap->state = DensityMap.State.Loaded;

            // The layer count is read from the placement layer buffer when the tile loads and is
            // stored on the tile.
            var layerCount = ClusterInstancingProceduralPlacement.populate.layerBuffer.count;

            // Allocate memory for both the request handle and the camera reference count
            densityMap->layerCount = layerCount;
            densityMap->layerRequests = GraphicsUnsafeUtility.Malloc<ClusterInstancingProceduralPlacement.RequestHandle>((uint)layerCount, Allocator.Persistent);
            densityMap->layerRefCounts = GraphicsUnsafeUtility.Malloc<int>((uint)(layerCount * MAX_LAYER_CAMERA_REF_COUNT), Allocator.Persistent);

            // Every slot starts free and every handle invalid, so the first ProcessRequests that
            // finds the layer in range launches its request.
            for (int i = 0; i < layerCount; ++i)
            {
                for (int j = 0; j < MAX_LAYER_CAMERA_REF_COUNT; j++)
                {
                    densityMap->layerRefCounts[MAX_LAYER_CAMERA_REF_COUNT * i + j] = INVALID_CAMERA_ID;
                }

                densityMap->layerRequests[i] = ClusterInstancingProceduralPlacement.RequestHandle.Invalid;
            }
        }

        /// <summary>
        /// A source of density map tiles (the terrain, a sample world): registered in
        /// GraphicsSettingsContainer under its type and asked through its callbacks for the tiles
        /// that ProcessRequests populates.
        /// </summary>
        public interface ITileStreamer : IGraphicsSettings
        {
            TileStreamerCallback GetCallback();
        }

        /// <summary>
        /// Returning false makes ProcessRequests stop without populating any request in that call.
        /// </summary>
        public delegate bool BindGlobalsCallback(in ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel);
        public delegate void BindLocalsCallback(in ITileStreamer streamer, CommandBuffer cmdBuffer, in ComputeKernel kernel, in DensityMapKey key);
        public delegate Bounds GetTileBoundsCallback(in ITileStreamer streamer, in DensityMapKey key);
        public delegate float3 GetTileWorldCenterPosCallback(in ITileStreamer streamer, in DensityMapKey key);
        public delegate bool IsTileLoadedCallback(in ITileStreamer streamer, in DensityMapKey key);

        /// <summary>
        /// ProcessRequests calls isTileLoaded and getTileWorldCenterPos once per loaded tile for
        /// the range test, bindGlobals once before the first waiting request, and bindLocals and
        /// getTileBounds for each waiting request.
        /// </summary>
        public struct TileStreamerCallback
        {
            public BindGlobalsCallback bindGlobals;
            public BindLocalsCallback bindLocals;
            public GetTileBoundsCallback getTileBounds;
            public GetTileWorldCenterPosCallback getTileWorldCenterPos;
            public IsTileLoadedCallback isTileLoaded;
        }

        /// <summary>
        /// Unloads a tile: the requests of its layers are resolved (which removes their instances)
        /// and its per-layer memory is freed. A tile that was never added is ignored.
        /// </summary>
        public static unsafe void RemoveLoadedDensity(short tileX, short tileY, short lodLevel)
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

            if (!GraphicsUnsafeHash<DensityMapKey, DensityMap>.TryGetUniqueElement(in _loadedHashElements, &densityMapKey, out DensityMap* densityMap))
            {
                return;
            }

            for (int i = 0; i < densityMap->layerCount; ++i)
            {
                if (ClusterInstancingProceduralPlacement.RequestHandle.IsValid(in densityMap->layerRequests[i]))
                {
                    // The user data given on resolve is built from the same layer, tile and LOD as
                    // at launch.
                    ClusterInstancingProceduralPlacement.ResolveRequest(ref densityMap->layerRequests[i], PackPlacementData((short)i, tileX, tileY, lodLevel));
                }
            }

            GraphicsUnsafeUtility.Free(densityMap->layerRequests, Allocator.Persistent);
            GraphicsUnsafeUtility.Free(densityMap->layerRefCounts, Allocator.Persistent);
            // Pointers, count and state are reset on the stored entry before it is removed; the
            // walks over element storage in RefreshRequest and ProcessRequests skip any entry that
            // is not Loaded.
            densityMap->layerRequests = null;
            densityMap->layerRefCounts = null;
            densityMap->layerCount = 0;
            densityMap->state = DensityMap.State.Unloaded;

            GraphicsUnsafeHash<DensityMapKey, DensityMap>.RemoveUniqueElement(ref _loadedHashElements, &densityMapKey);
        }

        /// <summary>
        /// Drops every running request and camera reference, so the next ProcessRequests launches
        /// them again with the current quality.
        /// </summary>
        public static unsafe void RefreshRequest()
        {
            if (!IsValid())
            {
                return;
            }

            // Walks the hash's element storage slot by slot, up to the allocator's count, instead
            // of looking up by key, and skips slots whose state is not Loaded.
            var elementCount = _loadedHashElements.elements.allocator.count;
            for (uint e = 0; e < elementCount; ++e)
            {
                var element = _loadedHashElements.elements.memory + e;
                var densityMap = &element->value;
                if (densityMap->state != DensityMap.State.Loaded)
                {
                    continue;
                }

                var key = element->key;
                for (int i = 0; i < densityMap->layerCount; ++i)
                {
                    if (ClusterInstancingProceduralPlacement.RequestHandle.IsValid(in densityMap->layerRequests[i]))
                    {
                        ClusterInstancingProceduralPlacement.ResolveRequest(ref densityMap->layerRequests[i], PackPlacementData((short)i, key.tileX, key.tileY, key.lodLevel));
                    }

                    // All eight slots of each layer are cleared, so no camera holds a layer until
                    // ProcessRequests adds it again.
                    for (int j = 0; j < MAX_LAYER_CAMERA_REF_COUNT; j++)
                    {
                        densityMap->layerRefCounts[MAX_LAYER_CAMERA_REF_COUNT * i + j] = INVALID_CAMERA_ID;
                    }
                }
            }
        }

        /// <summary>
        /// For one camera: each layer of each loaded tile within the layer's culling distance
        /// (scaled by its quality) takes a camera reference and launches its request; a layer out
        /// of range drops the reference and, once no camera uses it, resolves its request. Then the
        /// waiting requests of this type are populated on the GPU.
        /// </summary>
        public static unsafe void ProcessRequests(CommandBuffer cmdBuffer,
            in float3 cameraPosition,
            in TileStreamerCallback callback,
            ITileStreamer streamer,
            in ClusterInstancingProceduralPlacement.RequestType requestType,
            uint layerCount,
            int cameraId,
            ProceduralPlacementQuality.LayerQuality[] layerQualities)
        {
            if (!IsValid() || !ClusterInstancingProceduralPlacement.IsValid())
            {
                return;
            }

            // Same slot walk as RefreshRequest.
            var elementCount = _loadedHashElements.elements.allocator.count;
            for (uint e = 0; e < elementCount; ++e)
            {
                var element = _loadedHashElements.elements.memory + e;
                var densityMap = &element->value;
                if (densityMap->state != DensityMap.State.Loaded)
                {
                    continue;
                }

                var key = element->key;
                // The load state and the distance to the tile centre are found once per tile and
                // shared by all its layers.
                var isTileLoaded = callback.isTileLoaded(in streamer, in key);
                var distance = math.distance(cameraPosition, callback.getTileWorldCenterPos(in streamer, in key));

                // The loop is bounded by the smaller of the caller's layer count and the tile's
                // own count, so a tile allocated with fewer layers is never indexed past its
                // arrays.
                var tileLayerCount = math.min((int)layerCount, densityMap->layerCount);
                for (int i = 0; i < tileLayerCount; ++i)
                {
                    var layerParams = ClusterInstancingProceduralPlacement.layerParams[i];
                    // ClusterInstancingProceduralDensityMapModule checks every QualityIndex
                    // against this array before it calls here.
                    var layerQuality = layerQualities[layerParams.QualityIndex];
                    var userData = PackPlacementData((short)i, key.tileX, key.tileY, key.lodLevel);

                    // A layer is in range when the tile is loaded, the layer is enabled at this
                    // quality and the distance is at most CullingDistance × maxDistanceRatio; for
                    // example, a CullingDistance of 200 with a ratio of 0.5 gives 100. In range,
                    // the camera takes a slot, and a request is launched only if the layer has no
                    // valid one, so a second camera reuses the existing request.
                    if (isTileLoaded && layerQuality.enabled && distance <= layerParams.CullingDistance * layerQuality.maxDistanceRatio)
                    {
                        densityMap->AddCamera(i, cameraId);
                        if (!ClusterInstancingProceduralPlacement.RequestHandle.IsValid(in densityMap->layerRequests[i]))
                        {
                            densityMap->layerRequests[i] = ClusterInstancingProceduralPlacement.LaunchRequest(userData, requestType);
                        }
                    }
                    else if (densityMap->RemoveCamera(i, cameraId) == 0 &&
                             ClusterInstancingProceduralPlacement.RequestHandle.IsValid(in densityMap->layerRequests[i]))
                    {
                        ClusterInstancingProceduralPlacement.ResolveRequest(ref densityMap->layerRequests[i], userData);
                    }
                }
            }

            // The density map is read by the discretize pass, so the tile streamer binds its
            // textures on that kernel.
            var kernel = ClusterInstancingProceduralPlacement.populate.discretize.orderedDitheringKernel;
            var globalsBound = false;
            // Second phase: every request is scanned, and only those waiting for processing and of
            // this request type are populated.
            var requestCount = ClusterInstancingProceduralPlacement.GetTotalRequestCount();
            for (uint r = 0; r < requestCount; ++r)
            {
                var request = ClusterInstancingProceduralPlacement.GetRequest(r);
                if (request->state != ClusterInstancingProceduralPlacement.RequestState.WaitForProcessing ||
                    !ClusterInstancingProceduralPlacement.RequestType.AreEquals(request->type, requestType))
                {
                    continue;
                }

                // Globals are bound only once at least one request qualifies; a false return ends
                // this call and leaves the remaining requests unprocessed here.
                if (!globalsBound)
                {
                    if (!callback.bindGlobals(in streamer, cmdBuffer, in kernel))
                    {
                        return;
                    }
                    globalsBound = true;
                }

                // The tile key is rebuilt from the request's user data, which uses the same
                // packing as at launch.
                UnpackPlacementData(request->userData, out var layerIndex, out var tileX, out var tileY, out var lodLevel);
                var key = new DensityMapKey { tileX = tileX, tileY = tileY, lodLevel = lodLevel };
                callback.bindLocals(in streamer, cmdBuffer, in kernel, in key);

                var inputData = new ProceduralPlacementPopulate.InputData
                {
                    bounds = callback.getTileBounds(in streamer, in key),
                    layerIndex = (uint)layerIndex,
                };
                // The layer's quality, found through its QualityIndex, is passed to the populate
                // step.
                var layerQuality = layerQualities[ClusterInstancingProceduralPlacement.layerParams[layerIndex].QualityIndex];
                ClusterInstancingProceduralPlacement.ProcessRequest(cmdBuffer, request, ref inputData, (uint)layerIndex, layerQuality);
            }
        }

        /// <summary>
        /// Puts tileX in bits 0 to 15, tileY in 16 to 31, lodLevel in 32 to 47 and the layer in 48
        /// to 63. Example: layer 2, tile (3, 5) and LOD 1 give 0x0002000100050003.
        /// </summary>
        private static ulong PackPlacementData(short layerId, short tileX, short tileY, short lodLevel)
        {
            return (ulong)tileX | ((ulong)tileY << 16) | ((ulong)lodLevel << 32) | ((ulong)layerId << 48);
        }

        /// <summary>
        /// Reverses PackPlacementData by masking each 16-bit field and casting it back to short;
        /// the example above unpacks to layer 2, tile (3, 5) and LOD 1.
        /// </summary>
        public static void UnpackPlacementData(ulong data, out short layerIndex, out short tileX, out short tileY, out short lodLevel)
        {
            tileX = (short)(data & 0xFFFF);
            tileY = (short)((data >> 16) & 0xFFFF);
            lodLevel = (short)((data >> 32) & 0xFFFF);
            layerIndex = (short)((data >> 48) & 0xFFFF);
        }
    }
}
