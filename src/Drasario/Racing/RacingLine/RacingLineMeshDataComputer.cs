/*
 * Keeps rotating native buffers for the racing line mesh and schedules a Burst job that fills one
 * buffer set per call. The constructor gives each of the buffersCount slots its own topology data
 * and its own copy of the mesh's vertices and colors. ScheduleRacingLineData takes the next slot
 * from both containers, builds the job with read-only component lookups and the per-entity cached
 * user data, and schedules it after the given dependency. It then hands the same handle back to
 * both containers. The main thread later reads finished slots through the two TryRead methods.
 * Inside the job, the cached user data flows through request distances, traversal, positions and
 * right directions into the mesh update, and the outcome is published in drawingData[0].
 */
namespace Drasario.Racing.RacingLine
{
    using System;
    using Unity.Burst;
    using Unity.Burst.Intrinsics;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Jobs;
    using Unity.Mathematics;
    using UnityEngine;
    using UnityEngine.Profiling;
    using Drasario.DOTS;
    using Drasario.Ai.DOTS;
    using Drasario.Vehicle;

    using UnityEngine.Rendering;
    using Drasario.RacingLine.DOTS;
    using Drasario.Vehicle.DOTS;
    
    /// <summary>
    /// One per buffer. This is native storage for the mesh vertices and colors plus per-image data,
    /// all persistent and owned by the computer.
    /// </summary>
    public struct RacingLineMeshData : IDisposable
    {
        /// <summary>
        /// Same length and order as the source mesh's vertex array, because the constructor copies
        /// it index by index.
        /// </summary>
        public NativeArray<float3> Vertices;
        /// <summary>
        /// Copied from Mesh.colors, so its length is zero rather than the vertex count when the
        /// mesh has no colors.
        /// </summary>
        public NativeArray<Color> Colors;
        /// <summary>
        /// One entry per image, sized by imagesCount. The memory is zeroed because NativeArray
        /// clears its memory by default.
        /// </summary>
        public NativeArray<RacingLineImageData> ImagesData;
        /// <summary>
        /// Only Vertices is checked because the constructor allocates all three arrays together. A
        /// default instance reports false.
        /// </summary>
        public bool IsCreated => Vertices.IsCreated;

        /// <summary>
        /// Copies element by element because the source is Vector3 and the target is float3. The
        /// lengths match the mesh at creation.
        /// </summary>
        public RacingLineMeshData(Vector3[] vertices, Color[] colors, int imagesCount)
        {
            var count = vertices.Length;
            Vertices = new NativeArray<float3>(count, Allocator.Persistent);
            for (var i = 0; i < count; ++i)
            {
                // Vector3 converts implicitly to float3, which is why this array needs a manual
                // loop while Colors does not.
                Vertices[i] = vertices[i];
            }

            // The element types match here, so the managed array is copied in one call.
            Colors = new NativeArray<Color>(colors, Allocator.Persistent);
            ImagesData = new NativeArray<RacingLineImageData>(imagesCount, Allocator.Persistent);
        }

        /// <summary>
        /// Each array is checked on its own, so disposing a default instance touches no unallocated
        /// memory.
        /// </summary>
        public void Dispose()
        {
            if (Vertices.IsCreated)
            {
                Vertices.Dispose();
            }

            if (Colors.IsCreated)
            {
                Colors.Dispose();
            }

            if (ImagesData.IsCreated)
            {
                ImagesData.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds rotating sets of topology and mesh buffers so a job can write one set while the main
    /// thread reads an older one.
    /// </summary>
    public class RacingLineMeshDataComputer
    {
        /// <summary>
        /// Both containers advance in step, because every schedule call takes one slot from each
        /// and ends both with the same handle.
        /// </summary>
        private BufferedJobifiedDataContainer<RacingLineMeshTopologyData> _bufferedRacingLineMeshTopologyDataContainer;
        private BufferedJobifiedDataContainer<RacingLineMeshData> _bufferedRacingLineMeshDataContainer;

        /// <summary>
        /// requestedDistancesCount and turnsCount size each topology slot, and imagesCount sizes
        /// each mesh slot's ImagesData. Every slot is allocated up front, so no scheduling call
        /// allocates.
        /// </summary>
        public RacingLineMeshDataComputer(int requestedDistancesCount, int turnsCount, Mesh racingLineMesh, int imagesCount, int buffersCount = 2)
        {
            _bufferedRacingLineMeshTopologyDataContainer = new BufferedJobifiedDataContainer<RacingLineMeshTopologyData>(buffersCount);
            _bufferedRacingLineMeshDataContainer = new BufferedJobifiedDataContainer<RacingLineMeshData>(buffersCount);

            // The container was created with buffersCount, so indices 0 to buffersCount-1 fill
            // every slot.
            var bufferedRacingLineMeshTopologyDataArray = _bufferedRacingLineMeshTopologyDataContainer.CachedDataBuffers;
            for (var i = 0; i < buffersCount; ++i)
            {
                bufferedRacingLineMeshTopologyDataArray[i] = new RacingLineMeshTopologyData(requestedDistancesCount, turnsCount);
            }

            var bufferedMeshDataArray = _bufferedRacingLineMeshDataContainer.CachedDataBuffers;
            // Mesh.vertices and Mesh.colors return copies, so they are fetched once outside the
            // loop.
            var racingLineMeshVertices = racingLineMesh.vertices; 
            var racingLineMeshColors = racingLineMesh.colors;
            for (var i = 0; i < buffersCount; ++i)
            {
                bufferedMeshDataArray[i] = new RacingLineMeshData(racingLineMeshVertices, racingLineMeshColors, imagesCount);
            }
        }

        /// <summary>
        /// Each field is set to null after its container is disposed, so a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_bufferedRacingLineMeshTopologyDataContainer != null)
            {
                _bufferedRacingLineMeshTopologyDataContainer.Dispose();
                _bufferedRacingLineMeshTopologyDataContainer = null;
            }

            if (_bufferedRacingLineMeshDataContainer != null)
            {
                _bufferedRacingLineMeshDataContainer.Dispose();
                _bufferedRacingLineMeshDataContainer = null;
            }
        }

        /// <summary>
        /// previousFirstImageIndex and drawSettings go into the job by value. The job's updated
        /// index and any change it makes to its own settings reach the caller only through
        /// drawingData[0], never through these parameters. The returned handle must be completed
        /// before the written slots are read.
        /// </summary>
        public JobHandle ScheduleRacingLineData(Dynamics dynamics,  ref RacingLineMeshDrawSettings drawSettings, float initialLength, RacingLineDataContainer racingLineDataContainer,
            RacingLineDataCacheSystem racingLineDataCacheSystem, int previousFirstImageIndex, NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> nextCachedData, JobHandle dependency)
        {
            // This entity is the key the job looks up in nextCachedData. If the entity is absent,
            // the job writes INVALID.
            var entity = Dynamics.GetRacingLineAnalysisEntity(dynamics);
            
            var aiManager = IAiManager.Instance;

            JobHandle jobHandle = new JobHandle();

            var racingLine = new RacingLine(racingLineDataContainer);

            // Each Prepare call yields the slot this job will write. It is paired with the End
            // call on the same container below.
            _bufferedRacingLineMeshTopologyDataContainer.PrepareDataBufferingScheduling(out var racingLineMeshTopologyData);
            _bufferedRacingLineMeshDataContainer.PrepareDataBufferingScheduling(out var racingLineMeshData);
            
            // The lookups are taken read-only to match the job's ReadOnly fields.
            var motionDataIntervalContainerFromEntityRO = racingLineDataCacheSystem.GetComponentLookup<MotionDataContainer>(true);
            var dynamicsInfosComponentDataFromEntityRO = racingLineDataCacheSystem.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
            var dynamicsComponentDataFromEntityRO = racingLineDataCacheSystem.GetComponentLookup<VehicleDynamicsComponentData>(true);
            
            // The job runs with the fixed physics step, not the render frame delta.
            var timeStep = Time.fixedDeltaTime;

            var job = new ComputeRacingLineMeshDataJob
            {
                DynamicsEntity = entity,
                DataBuffer = nextCachedData, 
                DrawSettings = drawSettings,
                RacingLine = racingLine,
                MotionDataIntervalContainerFromEntityRO = motionDataIntervalContainerFromEntityRO,
                DynamicsInfosComponentDataFromEntityRO = dynamicsInfosComponentDataFromEntityRO,
                DynamicsComponentDataFromEntityRO = dynamicsComponentDataFromEntityRO,
                TimeStep = timeStep,
                InitialLength = initialLength,
                RacingLineMeshData = racingLineMeshData,
                RacingLineMeshTopologyData = racingLineMeshTopologyData,
                PreviousFirstImageIndex = previousFirstImageIndex
            };
            // The job is only scheduled here, not completed. It runs after dependency.
            jobHandle = job.Schedule(dependency);
            // Both containers are given the job handle, since the same job writes both buffers.
            _bufferedRacingLineMeshTopologyDataContainer.EndDataBufferingScheduling(racingLineMeshTopologyData, jobHandle);
            _bufferedRacingLineMeshDataContainer.EndDataBufferingScheduling(racingLineMeshData, jobHandle);

            return jobHandle;
        }

        /// <summary>
        /// Returns the topology slot, including drawingData[0], as chosen by the container.
        /// frameOffset is passed straight through to select which buffered slot is read.
        /// </summary>
        public bool TryReadComputedRacingLineData(out RacingLineMeshTopologyData racingLineMeshTopologyData, uint frameOffset = 0)
        {
            return _bufferedRacingLineMeshTopologyDataContainer.TryReadCachedData(out racingLineMeshTopologyData, frameOffset);
        }
        
        /// <summary>
        /// After an INVALID or failed frame, the slot's mesh arrays still hold whatever that slot
        /// last received.
        /// </summary>
        public bool TryReadComputedRacingLineMeshData(out RacingLineMeshData racingLineMeshData, uint frameOffset = 0)
        {
            return _bufferedRacingLineMeshDataContainer.TryReadCachedData(out racingLineMeshData, frameOffset);
        }
    }

    /// <summary>
    /// Burst compiles Execute, so every field is a blittable or native type.
    /// </summary>
    [BurstCompile]
    public struct ComputeRacingLineMeshDataJob : IJob
    {
        public Entity DynamicsEntity;
        
        /// <summary>
        /// Maps each dynamics entity to its cached racing line user data. The job only reads it.
        /// </summary>
        [ReadOnly] 
        public NativeParallelHashMap<Entity, RacingLineDataCacheSystem.RacingLineUserData> DataBuffer;
        
        [ReadOnly]
        public RacingLineMeshDrawSettings DrawSettings;

        [ReadOnly]
        public RacingLine RacingLine;

        [ReadOnly]
        public ComponentLookup<MotionDataContainer> MotionDataIntervalContainerFromEntityRO;
        
        [ReadOnly]
        public ComponentLookup<VehicleDynamicsInfosComponentData> DynamicsInfosComponentDataFromEntityRO;
        
        [ReadOnly]
        public ComponentLookup<VehicleDynamicsComponentData> DynamicsComponentDataFromEntityRO;

        /// <summary>
        /// Used only by UpdateRacingLineMesh.
        /// </summary>
        public float TimeStep;
        
        /// <summary>
        /// Used both as the start of the request distances and as the value echoed in drawingData.
        /// </summary>
        public float InitialLength;

        /// <summary>
        /// The job updates its own copy of this index. The new value leaves the job only inside
        /// drawingData[0].
        /// </summary>
        public int PreviousFirstImageIndex;
        
        /// <summary>
        /// The slot handed out by Prepare. Its request lists and drawingData are written in place.
        /// </summary>
        public RacingLineMeshTopologyData RacingLineMeshTopologyData;
        
        public RacingLineMeshData RacingLineMeshData;
        
        /// <summary>
        /// A missing entity marks the frame INVALID and leaves the mesh buffers as they were. The
        /// reader still gets topology and returns early when it is empty.
        /// </summary>
        public void Execute()
        {
            // A missing entity skips all steps, including Clear, so the topology lists keep the
            // slot's older content.
            if (!DataBuffer.TryGetValue(DynamicsEntity, out var racingLineUserData))
            {
                this.RacingLineMeshTopologyData.drawingData[0] = RacingLinesDrawingData.INVALID;

                return;
            }

            // Cleared only on the valid path, so that the request lists reflect this frame alone.
            this.RacingLineMeshTopologyData.Clear();
            
            // Fills requestDistances from the user's cached data and the image settings, counting
            // from InitialLength.
            RacingLineMeshUtility.ComputeTraversalRequestsDistances(
                racingLineUserData, 
                DrawSettings.ImagesSettings, 
                ref this.RacingLineMeshTopologyData.requestDistances,
                InitialLength
            );

            // Turns each requested distance into registration data on the racing line. A false
            // result stops the job before any geometry is computed.
            var shouldContinue = RacingLineTraversalRequests.DoMultipleRacingLineTraversals(
                this.RacingLine,
                racingLineUserData.racingLineRegistrationData,
                this.RacingLineMeshTopologyData.requestDistances,
                ref this.RacingLineMeshTopologyData.requestRegistrationDataList
            );

            // On a failed traversal, PreviousFirstImageIndex is passed on unchanged and IsSuccess
            // is false.
            if (!shouldContinue)
            {
                this.RacingLineMeshTopologyData.drawingData[0] = new RacingLinesDrawingData(InitialLength, racingLineUserData.crossedDistance, PreviousFirstImageIndex, false);

                return;
            }
            
            // Positions and right directions are written per request, in the same order as
            // requestRegistrationDataList, so one index addresses the same point in all three
            // lists.
            RacingLineHelpers.GetApproximatePositions(
                this.RacingLine,
                this.RacingLineMeshTopologyData.requestRegistrationDataList,
                ref this.RacingLineMeshTopologyData.requestRegistrationDataPositions
            );
            
            RacingLineHelpers.GetRightDirections(
                this.RacingLine,
                this.RacingLineMeshTopologyData.requestRegistrationDataList,
                ref this.RacingLineMeshTopologyData.requestRegistrationDataRightDirections
            );
            
            // Turn detection is left off, so the mesh utility always sees a no-turn result.
            this.RacingLineMeshTopologyData.nextTurnData[0] = new NextTurnData(false); // For display, we do not need that right now
            // PreviousFirstImageIndex is updated by ref here, and the new value is published in
            // drawingData[0] below.
            RacingLineMeshUtility.UpdateRacingLineMesh(
                racingLineUserData.position,
                TimeStep,
                ref this.RacingLineMeshData, 
                ref PreviousFirstImageIndex,
                this.RacingLineMeshTopologyData,
                ref DrawSettings);
            
            // Only this path sets IsSuccess to true, which tells the reader that the mesh buffers
            // were updated this frame.
            this.RacingLineMeshTopologyData.drawingData[0] = new RacingLinesDrawingData(InitialLength, racingLineUserData.crossedDistance, PreviousFirstImageIndex, true);
        }
    }
}
