/*
 * Each AI car keeps a per-heatmap list of nearby influencers, and this code updates that list
 * every frame. OnUpdate gathers every entity that has a HeatmapInfluencer and a LocalToWorld into
 * a list built by a job. It then runs ComputeHeatmapInfluenceJob in parallel over the AI cars and
 * disposes of the list once that job has finished. For each car and each influencer, the job
 * removes the entry, refreshes its influence, or adds a new entry placed on the car's path.
 * Entries in the HeatmapInfluencerRegistered buffer are keyed by the influencer's Entity.Index.
 */
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup))]
    [BurstCompile]
    public partial struct HeatmapInfluenceSystem : ISystem
    {
        #region Fields
        /// <summary>
        /// Matches AI cars that have a world transform, a path registration, heatmap links,
        /// influencer settings and a PathNode buffer; Execute takes these same components.
        /// </summary>
        private EntityQuery _aiQuery;
        /// <summary>
        /// Matches every influencer whose enabled flag and world position the job reads.
        /// </summary>
        private EntityQuery _influenceQuery;

        private ComponentLookup<HeatmapInfluencer> _heatmapInfluencerFromEntityRO;
        private ComponentLookup<LocalToWorld> _localToWorldFromEntityRO;
        private BufferLookup<HeatmapInfluencerRegistered> _heatmapElementRegisteredTypeRW;
        #endregion

        #region Native backend (OnDestroy, OnCreate, OnUpdate)
        public void OnDestroy(ref SystemState state)
        {
        }

        public void OnCreate(ref SystemState state)
        {
            _aiQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<AiLocalToWorld>(),
                ComponentType.ReadOnly<IndexedPathRegistration>(),
                ComponentType.ReadOnly<AiBehaviourHeatmapEntities>(),
                ComponentType.ReadOnly<AiHeatmapInfluencerSettingsBlobContainer>(),
                ComponentType.ReadOnly<PathNode>()
            );

            _influenceQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<HeatmapInfluencer>(),
                ComponentType.ReadOnly<LocalToWorld>()
            );

            // Both queries must match at least one entity, or OnUpdate is not called at all.
            state.RequireForUpdate(_aiQuery);
            state.RequireForUpdate(_influenceQuery);

            _heatmapInfluencerFromEntityRO = state.GetComponentLookup<HeatmapInfluencer>(true);
            _localToWorldFromEntityRO = state.GetComponentLookup<LocalToWorld>(true);
            _heatmapElementRegisteredTypeRW = state.GetBufferLookup<HeatmapInfluencerRegistered>(false);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups must be refreshed each frame before being copied into the job; otherwise
            // they would carry stale type handles and fail safety checks.
            _heatmapElementRegisteredTypeRW.Update(ref state);
            _heatmapInfluencerFromEntityRO.Update(ref state);
            _localToWorldFromEntityRO.Update(ref state);

            // The list is filled asynchronously, so its handle is merged into state.Dependency to
            // keep the job from reading it before it is complete.
            var influenceEntityArray = _influenceQuery.ToEntityListAsync(Allocator.TempJob, out var influenceEntityArrayDependency);
            state.Dependency = JobHandle.CombineDependencies(state.Dependency, influenceEntityArrayDependency);

            // A new seed is drawn from the managed UnityEngine.Random on each update, which gives
            // each frame a different random sequence.
            var random = new Unity.Mathematics.Random((uint)UnityEngine.Random.Range(0f, uint.MaxValue));

            state.Dependency = new ComputeHeatmapInfluenceJob()
            {
                Random = random,

                HeatmapElementRegisteredTypeRW = _heatmapElementRegisteredTypeRW,
                HeatmapInfluencerFromEntityRO = _heatmapInfluencerFromEntityRO,
                InfluenceEntityArray = influenceEntityArray,
                LocalToWorldFromEntityRO = _localToWorldFromEntityRO,
            }.ScheduleParallel(_aiQuery, state.Dependency);

            // Disposal is chained after the job, so the TempJob list stays alive exactly as long
            // as the job needs it.
            state.Dependency = influenceEntityArray.Dispose(state.Dependency);
        }
        #endregion
        
        #region ComputeHeatmapInfluenceJob
        [BurstCompile]
        partial struct ComputeHeatmapInfluenceJob : IJobEntity
        {
            /// <summary>
            /// Copied into the job by value and advanced inside Execute by each probability roll.
            /// </summary>
            public Unity.Mathematics.Random Random;

            [ReadOnly] public NativeList<Entity> InfluenceEntityArray;
            [ReadOnly] public ComponentLookup<HeatmapInfluencer> HeatmapInfluencerFromEntityRO;
            [ReadOnly] public ComponentLookup<LocalToWorld> LocalToWorldFromEntityRO;
            /// <summary>
            /// The parallel-write check is turned off here; each Execute writes only to the buffer
            /// on its own car's firstHeatmapEntity.
            /// </summary>
            [NativeDisableParallelForRestriction] public BufferLookup<HeatmapInfluencerRegistered> HeatmapElementRegisteredTypeRW;

            [BurstCompile]
            public void Execute(
                in AiLocalToWorld aiLocalToWorld,
                in AiBehaviourHeatmapEntities aiBehaviourHeatmapEntities,
                in AiHeatmapInfluencerSettingsBlobContainer heatmapInfluencerSettingsContainer,
                in IndexedPathRegistration indexedPathRegistration,
                in DynamicBuffer<PathNode> pathNodes)
            {
                var heatmapInfluencerSettings = heatmapInfluencerSettingsContainer.BlobReference;
                // Only the first heatmap linked to the car receives entries.
                var heatmapEntity = aiBehaviourHeatmapEntities.firstHeatmapEntity;

                var influenceEntityCount = InfluenceEntityArray.Length;
                for (int influenceEntityIndex = 0; influenceEntityIndex < influenceEntityCount; influenceEntityIndex++)
                {
                    var heatmapInfluencerEntity = InfluenceEntityArray[influenceEntityIndex];
                    var influencer = HeatmapInfluencerFromEntityRO[heatmapInfluencerEntity];
                    var influencerLocalToWorld = LocalToWorldFromEntityRO[heatmapInfluencerEntity];
                    var influencerPosition = influencerLocalToWorld.Position;

                    // A vector from the car to the influencer, used both for the behind-the-car
                    // test and for distance and angle.
                    var aiCarToInfluencer = influencerPosition - aiLocalToWorld.Position;
                    // remove registered elements when the influencer is disabled or behind the car (no hardcoding of a "-5m" magic number)
                    if (!influencer.Enabled || math.dot(aiLocalToWorld.Forward, aiCarToInfluencer) < 0f)
                    {
                        // Lookup does not create a buffer, so this line expects heatmapEntity to
                        // already have a HeatmapInfluencerRegistered buffer.
                        var registeredElements = HeatmapElementRegisteredTypeRW[heatmapEntity];
                        // Removes the entry registered under this influencer's Entity.Index, if
                        // there is one.
                        RemoveRegisteredElement(in heatmapEntity, heatmapInfluencerEntity.Index);
                        continue;
                    }

                    // Straight-line distance; the window test further down uses distance along the
                    // path instead.
                    var influencerDistance = math.length(aiCarToInfluencer);
                    var influencerNormalizedInfluence = heatmapInfluencerSettingsContainer.ComputeNormalizedInfluence(influencerDistance, influencer.IsRepulsion);
                    // The settings curve result is scaled by the influencer's own multiplier and
                    // clamped to 0..1. For example, 0.8 * 1.5 = 1.2 gives 1, while a negative
                    // product gives 0 and skips the rest of the loop.
                    influencerNormalizedInfluence = math.clamp(influencerNormalizedInfluence * influencer.InfluenceMultiplier, 0f, 1f);

                    if (influencerNormalizedInfluence != 0f)
                    {
                        // An influencer that is already registered only has its stored influence
                        // refreshed; its distance, lateral offset and width keep the values from
                        // registration.
                        if (IsElementRegistered(in heatmapEntity, heatmapInfluencerEntity.Index, out var registeredElementIndex))
                        {
                            var heatmapElementsRegisteredBuffer = HeatmapElementRegisteredTypeRW[heatmapEntity];
                            var registeredElement = heatmapElementsRegisteredBuffer[registeredElementIndex];
                            // An entry stored with zero influence stays at zero until it is
                            // removed, so a lost probability roll lasts while the influencer stays
                            // enabled and ahead of the car.
                            if (registeredElement.Influence != 0f)
                            {
                                registeredElement.Influence = influencerNormalizedInfluence;
                            }
                            // DynamicBuffer elements are structs, so the modified copy must be
                            // written back.
                            heatmapElementsRegisteredBuffer[registeredElementIndex] = registeredElement;
                        }
                        else
                        {
                            var pathNodesNativeArray = pathNodes.AsNativeArray();
                            // Places the influencer on the car's path; if no registration is
                            // found, the influencer is not added this frame.
                            var isFindFirstRegistrationApplicable = PathRequests.TryFindFirstRegistrationOnPath(influencerPosition, pathNodesNativeArray, out var foundFirstRegistrationOnPath);
                            if (isFindFirstRegistrationApplicable)
                            {
                                var pathNode = PathHelpers.GetLerpedPathNode(pathNodes, foundFirstRegistrationOnPath);

                                // Signed offset of the influencer from the interpolated path point
                                // along its right direction, so positive values lie to the right
                                // of the path.
                                var lateralDeviation = math.dot(influencerPosition - pathNode.position, pathNode.rightDirection);

                                // Measures along the path from the car's registration to the
                                // influencer's registration; negative results are discarded on the
                                // next line.
                                if (PathTraversalRequests.TryComputeDistanceOnPath(indexedPathRegistration.value.pathRegistrationData, foundFirstRegistrationOnPath.pathRegistrationData, pathNodes, out var distanceOnPath))
                                {
                                    if (distanceOnPath >= 0)
                                    {
                                        var detectionCosinusMaxAngle = heatmapInfluencerSettings.Value.DetectionCosinusMaxAngle;
                                        // The dot product is compared against the cosine of the
                                        // maximum angle. With a cosine of 0.5 and unit-length
                                        // vectors, influencers up to 60 degrees off the car's
                                        // forward pass.
                                        var maxAngleValidated = math.dot(aiLocalToWorld.Forward, math.normalize(aiCarToInfluencer)) >= detectionCosinusMaxAngle;

                                        var detectionMaxDistance = heatmapInfluencerSettings.Value.DetectionMaxDistance;
                                        var detectionMinDistance = heatmapInfluencerSettings.Value.DetectionMinDistance;
                                        // Both bounds are exclusive. With min 5 and max 100, a
                                        // path distance of 5 or 100 is rejected and 50 is
                                        // accepted.
                                        var maxDistanceValidated = distanceOnPath > detectionMinDistance && distanceOnPath < detectionMaxDistance;

                                        if (maxAngleValidated && maxDistanceValidated)
                                        {
                                            // With Probability 0.3, about three rolls in ten pass.
                                            // Repulsion entries keep their influence regardless of
                                            // the roll, while attraction entries that fail the
                                            // roll are stored with zero influence.
                                            var influenceDataValidated = Random.NextFloat(0f, 1f) <= influencer.Probability;
                                            var influence = influenceDataValidated || influencer.IsRepulsion ? influencerNormalizedInfluence : 0f;
                                            AddElementRegistered(heatmapEntity, heatmapInfluencerEntity.Index, distanceOnPath, influence, lateralDeviation, influencer.InfluenceWidth, influencer.IsRepulsion);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Scans linearly for an entry with the given Entity.Index and stops at the first
            /// match.
            /// </summary>
            bool IsElementRegistered(in Entity heatmap, int influenceEntity, out int index)
            {
                var heatmapElementsRegisteredBuffer = HeatmapElementRegisteredTypeRW[heatmap];

                bool bIsRegistered = false;
                index = -1;

                for (int elementIndex = 0; elementIndex < heatmapElementsRegisteredBuffer.Length && !bIsRegistered; elementIndex++)
                {
                    bIsRegistered |= heatmapElementsRegisteredBuffer[elementIndex].EntityIndex == influenceEntity;
                    index = elementIndex;
                }

                return bIsRegistered;
            }

            /// <summary>
            /// Adds an entry only when none has this Entity.Index; returns true if an element was
            /// added.
            /// </summary>
            bool AddElementRegistered(in Entity heatmap, int influenceEntity, float distance, float influence, float lateralDeviation, float width, bool isRepulsion)
            {
                var heatmapElementsRegisteredBuffer = HeatmapElementRegisteredTypeRW[heatmap];

                bool bIsRegistered = IsElementRegistered(in heatmap, influenceEntity, out var _);
                if (!bIsRegistered)
                {
                    heatmapElementsRegisteredBuffer.Add(new HeatmapInfluencerRegistered
                    {
                        EntityIndex = influenceEntity,
                        IsRepulsion = isRepulsion,
                        Distance = distance,
                        Influence = influence,
                        lateralDeviation = lateralDeviation,
                        width = width,
                    });
                }

                return !bIsRegistered;
            }

            /// <summary>
            /// Removes the first entry with the given Entity.Index and returns whether one was
            /// found; RemoveAt shifts the later elements down.
            /// </summary>
            bool RemoveRegisteredElement(in Entity heatmap, int influenceEntity)
            {
                var heatmapElementsRegisteredBuffer = HeatmapElementRegisteredTypeRW[heatmap];

                bool bIsRegistered = false;
                for (int elementIndex = 0; elementIndex < heatmapElementsRegisteredBuffer.Length && !bIsRegistered; elementIndex++)
                {
                    if (heatmapElementsRegisteredBuffer[elementIndex].EntityIndex == influenceEntity)
                    {
                        heatmapElementsRegisteredBuffer.RemoveAt(elementIndex);
                        bIsRegistered = true;
                    }
                }

                return bIsRegistered;
            }
        }
        #endregion
    }
}
