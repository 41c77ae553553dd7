/*
 * Adds the driving-behaviour components to an AI entity that already exists and creates two
 * heatmap entities tied to it, all through an entity command buffer, so nothing changes in the
 * world until that buffer is played back. The public Build accepts only parameters that provide
 * behaviour creation parameters. It then adds the AI components, creates heatmaps with indices 0
 * and 1, and finally stores both heatmap entities on the AI entity. Many components depend on blob
 * ids that BlobAssetManager must resolve. Dispose works on the world directly: it completes
 * tracked jobs and destroys every entity carrying the heatmap identity before the base dispose
 * runs.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Drasario.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using CoreHeatmapIdentity = Drasario.Ai.DOTS.HeatmapIdentity;

namespace Drasario.Racing.Ai.DOTS
{
    public class AiBehaviourFactoryBuilder : IAiFactoryBuilder
    {
        /// <summary>
        /// World that Dispose cleans up; Build never reads it, because it works only through the
        /// command buffer.
        /// </summary>
        private World _world;

        public AiBehaviourFactoryBuilder(World world)
            : base()
        {
            _world = world;
        }

        /// <summary>
        /// Skips the cleanup when the world is null or already destroyed, so disposing after world
        /// teardown only runs the base dispose.
        /// </summary>
        public override void Dispose()
        {
            if (_world != null && _world.IsCreated)
            {
                var entityManager = _world.EntityManager;
                // Completes scheduled jobs first so no job is still reading heatmap data when
                // those entities are destroyed.
                entityManager.CompleteAllTrackedJobs();
                // The query matches only entities that received the heatmap identity, which
                // CreateHeatMapEntity adds only when the heatmap settings blob was found.
                var heatmapEntityQuery = entityManager.CreateEntityQuery(typeof(CoreHeatmapIdentity));
                // We destroy the heapmaps since they depends on AIs
                entityManager.DestroyEntity(heatmapEntityQuery);
                // The query was created here, so it is disposed here once the destroy call has
                // used it.
                heatmapEntityQuery.Dispose();
            }

            // Runs after the heatmaps are destroyed, keeping the order heatmaps first, then
            // whatever the base releases.
            base.Dispose();
        }

        /// <summary>
        /// Parameters that do not implement the behaviour provider are silently ignored, so several
        /// builders can be run on the same parameters and each takes only its part.
        /// </summary>
        public override void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters, in BuiltAiInfo builtAiInfo)
        {
            //First we need to know if the parameters are compatible with this builder.
            var aiBehaviourCreationParametersProvider = creationParameters as IAiBehaviourCreationParametersProvider;
            if (aiBehaviourCreationParametersProvider != null)
            {
                var aiBehaviourCreationParameters = aiBehaviourCreationParametersProvider.BehaviourCreationParameters;
                Build(entityCommandBuffer, in builtAiInfo, in aiBehaviourCreationParameters);
            }
        }

        /// <summary>
        /// The entities returned by the buffer's CreateEntity are deferred placeholders; the
        /// command buffer remaps them to the real entities on playback, which is why they can be
        /// stored in a component added through the same buffer.
        /// </summary>
        private void Build(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiBehaviourCreationParameters creationParameters)
        {
            AddAiBehaviourComponents(entityCommandBuffer, in builtAiInfo, in creationParameters);

            var firstHeatmapEntity = CreateHeatMapEntity(entityCommandBuffer, 0, in builtAiInfo, in creationParameters);
            var secondHeatmapEntity = CreateHeatMapEntity(entityCommandBuffer, 1, in builtAiInfo, in creationParameters);
            entityCommandBuffer.AddComponent(builtAiInfo.AiEntity, new AiBehaviourHeatmapEntities()
            {
                firstHeatmapEntity = firstHeatmapEntity,
                secondHeatmapEntity = secondHeatmapEntity,
            });
        }
        /// <summary>
        /// Components with fixed or default values are always added; each blob-backed container is
        /// added only when its id resolves, and a failed lookup just leaves that component off
        /// without any error.
        /// </summary>
        private void AddAiBehaviourComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo, in AiBehaviourCreationParameters creationParameters)
        {
            var blobAssetsManager = BlobAssetManager.Instance;
            var aiEntity = builtAiInfo.AiEntity;
            bool isPlayer = creationParameters.IsPlayer;
            // A player gets throttle assistance 0 and braking and steering assistance 0.1, plus
            // zeroed multipliers and assisted-input storage that the non-player path never
            // receives.
            if (isPlayer)
            {
                // Ai in "Player" mode.
                entityCommandBuffer.AddComponent(aiEntity, new AiAssistanceRatios()
                {
                    throttleAssistanceRatio = 0.0f,
                    brakingAssistanceRatio = 0.1f,
                    steeringAssistanceRatio = 0.1f,
                });
                // default gives a multipliers value with every field zeroed.
                entityCommandBuffer.AddComponent(aiEntity, default(AiAssistanceRatiosMultipliers));
                entityCommandBuffer.AddComponent(aiEntity, default(AiAssistedPlayerInputs));
                // Player-driven vehicles keep their current lateral deviation, others avoid obstacles.
                entityCommandBuffer.AddComponent(aiEntity, new LateralDeviationComputionStrategyContainer()
                {
                    value = LateralDeviationComputationStrategy.FollowCurrentDeviation,
                });
            }
            else
            {
                // Non-player AIs get the avoid-obstacles strategy; player AIs got
                // follow-current-deviation in the branch above.
                entityCommandBuffer.AddComponent(aiEntity, new LateralDeviationComputionStrategyContainer()
                {
                    value = Drasario.Ai.DOTS.LateralDeviationComputationStrategy.AvoidObstacles,
                });
            }

            // The flag is the inverse of IsPlayer: true for a computer driver and false for a
            // player.
            entityCommandBuffer.AddComponent(aiEntity, new AiInputsPriority()
            {
                areAiInputsPrioritary = !isPlayer,
            });

            //Motion data
            var globalLevelMotionData = default(NativeMotionData);
            // Each motion-data wrapper starts as default and is then pointed at its blob
            // reference, one for global level and one for braking.
            globalLevelMotionData.SetMotionDataBlobAssetRef(creationParameters.GlobalLevelmotionDataBlobReference);

            var brakingLevelMotionData = default(NativeMotionData);
            brakingLevelMotionData.SetMotionDataBlobAssetRef(creationParameters.BrakingLevelMotionDataBlobReference);

            entityCommandBuffer.AddComponent(aiEntity, new MotionDataContainer()
            {
                globalLevelMotionData = globalLevelMotionData,
                brakingLevelMotionData = brakingLevelMotionData,
            });

            //Path
            entityCommandBuffer.AddBuffer<RacingLinePathNodeData>(aiEntity);
            entityCommandBuffer.AddComponent<AiRacingLineRegistration>(aiEntity);
            entityCommandBuffer.AddComponent<AiRacingLineTraveledDistance>(aiEntity);
            entityCommandBuffer.AddComponent<AiRacingLineContainer>(aiEntity);
            // Both route ids start as NULL, so the entity begins with no previous or current
            // route.
            entityCommandBuffer.AddComponent(aiEntity, new AiRouteStatus()
            {
                PreviousRouteId = RacingLineRouteId.NULL,
                CurrentRouteId = RacingLineRouteId.NULL
            });

            // The racing-line-to-path container is optional; if the id does not resolve, the
            // entity has no such component.
            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.RacingLineToPathParametersId, out BlobAssetReference<RacingLineToPathParametersBlob> racingLineToPathParametersBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new RacingLineToPathParametersBlobContainer()
                {
                    blobReference = racingLineToPathParametersBlobAssetRef
                });
            }

            // Steering PID state starts zeroed with an empty error-history buffer; its settings
            // come from the optional container added further down.
            entityCommandBuffer.AddComponent<SteeringPidData>(aiEntity);
            entityCommandBuffer.AddComponent<SteeringTargetData>(aiEntity);
            entityCommandBuffer.AddBuffer<SteeringPidErrorHistoryElement>(aiEntity);


            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.RoutePlanificationSettingsId, out BlobAssetReference<AiRoutePlanificationParametersBlob> routePlanificationParametersBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new RoutePlanificationParametersBlobContainer()
                {
                    blobReference = routePlanificationParametersBlobAssetRef,
                });
            }

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.SteeringPidSettingsId, out BlobAssetReference<PidSettingsBlob> pidSettingsBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new SteeringPidSettingsBlobContainer()
                {
                    blobReference = pidSettingsBlobAssetRef,
                });
            }

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.SteeringTargetSettingsId, out BlobAssetReference<SteeringTargetSettingsBlob> steeringTargetSettingsBlobAssetRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new SteeringTargetSettingsBlobContainer()
                {
                    blobReference = steeringTargetSettingsBlobAssetRef,
                });
            }

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.SteeringAngleComputationSettingsId, out BlobAssetReference<SteeringAngleComputationSettingsBlob> steeringAngleComputationSettingsBlobRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new SteeringAngleComputationSettingsBlobContainer()
                {
                    blobReference = steeringAngleComputationSettingsBlobRef,
                });
            }
            // The curve wrapper is built around the blob reference here, and the component is
            // added only when the curve blob is found.
            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.SteeringTargetDistanceFromCurvatureRadiusCurveId, out BlobAssetReference<AnimationCurveBlob> steeringTargetDistanceFromCurvatureRadiusCurveBlobAssetReference))
            {
                var animationCurve = new AnimationCurve();
                animationCurve.SetAnimationCurveBlobAssetRef(steeringTargetDistanceFromCurvatureRadiusCurveBlobAssetReference);
                entityCommandBuffer.AddComponent(aiEntity, new SteeringTargetCoefFromCurvatureRadiusCurveContainer()
                {
                    curve = animationCurve,
                });
            }

            {
                // Added unconditionally, with a default value and true as arguments; the braces
                // only limit scope.
                PathFollowingRequests.AddPathFollowingComponentsToEntity(entityCommandBuffer, aiEntity, default, true);
            }

            // Path components need the driving settings blob, so with an unresolved
            // DrivingSettingsId they are not added.
            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.DrivingSettingsId, out BlobAssetReference<DrivingSettingsBlob> drivingSettingsRef))
            {
                PathHelpers.AddPathComponentsToEntity(entityCommandBuffer, aiEntity, drivingSettingsRef);
            }

            // Throttle, braking and steering positions start zeroed.
            entityCommandBuffer.AddComponent<AiThrottlePosition>(aiEntity);
            entityCommandBuffer.AddComponent<AiBrakingPosition>(aiEntity);
            entityCommandBuffer.AddComponent<AiSteeringPosition>(aiEntity);

            entityCommandBuffer.AddComponent<FinalDrivingControlTargets>(aiEntity);

            // Reaction time data starts zeroed with an empty history buffer.
            entityCommandBuffer.AddComponent<ReactionTimeData>(aiEntity);
            entityCommandBuffer.AddComponent<PathFollowingControlTargets>(aiEntity);
            entityCommandBuffer.AddBuffer<ReactionTimeHistoryElement>(aiEntity);


            //Safety
            entityCommandBuffer.AddComponent(aiEntity, new GripSafetyCoefficient()
            {
                value = 1.0f,
            });

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.ControlsSettingsId, out BlobAssetReference<ControlsSettingsBlob> controlsSettingsBlobRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new ControlsSettingsBlobContainer()
                {
                    blobReference = controlsSettingsBlobRef,
                });
            }

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.GripSafetySettingsId, out BlobAssetReference<GripSafetySettingsBlob> gripSafetySettingsBlobRef))
            {
                entityCommandBuffer.AddComponent(aiEntity, new GripSafetySettingsBlobContainer()
                {
                    blobReference = gripSafetySettingsBlobRef,
                });
            }

            if (blobAssetsManager.TryGetBlobAssetReference(creationParameters.AvoidanceSettingsId, out BlobAssetReference<AiAvoidanceSettingsBlob> avoidanceSettingsBlobRef))
            {
                // The lateral and nose-to-tail distances are copied out of the blob at build time,
                // so SafetyDistance exists only when the avoidance settings resolve.
                entityCommandBuffer.AddComponent(aiEntity, new SafetyDistance
                {
                    lateralDistance = avoidanceSettingsBlobRef.Value.lateralSafetyDistance,
                    noseToTailDistance = avoidanceSettingsBlobRef.Value.noseToTailSafetyDistance,
                });

                entityCommandBuffer.AddComponent(aiEntity, new AiAvoidanceSettingsBlobContainer()
                {
                    blobReference = avoidanceSettingsBlobRef,
                });
            }

            // Added in every case from IsAvoidingOpponents, even when the avoidance settings blob
            // was not found.
            entityCommandBuffer.AddComponent(aiEntity, new AvoidOpponents()
            {
                enabled = creationParameters.IsAvoidingOpponents
            });

            entityCommandBuffer.AddBuffer<AttractionCorridor>(aiEntity);

            // Velocity clamping starts from the type's NULL value.
            entityCommandBuffer.AddComponent(aiEntity, ClampedVelocityData.NULL);
        }

        /// <summary>
        /// Creates a heatmap entity with ActivateTag, zeroed HeatMapData and four empty buffers.
        /// The owner and index go into the heatmap identity, which is added only if the heatmap
        /// settings blob resolves. Index 0 gets FirstHeatmapTag and index 1 gets SecondHeatmapTag;
        /// any other index gets neither tag.
        /// </summary>
        private Entity CreateHeatMapEntity(EntityCommandBuffer entityCommandBuffer, int heatmapIndex, in BuiltAiInfo builtAiInfo, in AiBehaviourCreationParameters aiCreationParameters)
        {
            var blobAssetsManager = BlobAssetManager.Instance;

            var heatmapEntity = entityCommandBuffer.CreateEntity();
            entityCommandBuffer.AddComponent<ActivateTag>(heatmapEntity);

            entityCommandBuffer.AddComponent<HeatMapData>(heatmapEntity);
            entityCommandBuffer.AddBuffer<AttractionMapElement>(heatmapEntity);
            entityCommandBuffer.AddBuffer<OpponentRepulsionData>(heatmapEntity);
            entityCommandBuffer.AddBuffer<RepulsionMapElement>(heatmapEntity);
            entityCommandBuffer.AddBuffer<RepulsionMapAdditionalDataElement>(heatmapEntity);

            if (blobAssetsManager.TryGetBlobAssetReference(aiCreationParameters.HeatmapSettingsId, out BlobAssetReference<AiHeatmapSettingsBlob> heatmapSettingsBlobRef))
            {
                // The index is narrowed to a byte; the values 0 and 1 passed by Build fit
                // unchanged.
                entityCommandBuffer.AddComponent(heatmapEntity, new CoreHeatmapIdentity()
                {
                    heatmapSettingsBlobReference = heatmapSettingsBlobRef,
                    index = new HeatMapIndex() { value = (byte)heatmapIndex },
                    owner = new HeatMapOwner()
                    {
                        ownerEntity = builtAiInfo.AiEntity,
                        aiBehaviourId = builtAiInfo.BehaviourId,
                    }
                });
            }

            if (heatmapIndex == 0)
            {
                entityCommandBuffer.AddComponent<FirstHeatmapTag>(heatmapEntity);
            }
            else if (heatmapIndex == 1)
            {
                entityCommandBuffer.AddComponent<SecondHeatmapTag>(heatmapEntity);
            }

            // The shared value comes from CreateWithAutoIncrement, and entities whose
            // shared-component values differ are stored in separate chunks.
            entityCommandBuffer.AddSharedComponent(heatmapEntity, JobWorkerIndexComponent.CreateWithAutoIncrement());

            return heatmapEntity;
        }
    }
}
