/*
 * Creates the ECS entities that each hold one AI heatmap and links them to their owners. It also
 * provides the arithmetic that turns ratios and lateral distances into heatmap cell values and
 * indices. Every structural change goes through an EntityCommandBuffer, so the entities,
 * components and buffers exist only once that buffer plays back. The settings-free
 * CreateHeatmapEntity builds a default settings blob and passes it to the main overload, which
 * sizes the attraction and repulsion buffers from the blob's resolution. The index helpers map a
 * signed lateral offset to a cell, clamped inside the map.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public static class HeatMapHelpers
    {
        public const byte ELEMENT_REGISTRATION_CAPACITY = 40;
        public const byte MAP_ELEMENT_START_CAPACITY = 64;
        public const byte OPPONENT_REPULSION_START_CAPACITY = 20;
        public const byte ATTRACTION_CORRIDORS_START_CAPACITY = 8;

        /// <summary>
        /// Builds a one-heatmap settings blob with 32 cells and zeroed attraction. On the repulsion
        /// side only the distance window (up to 30) and the time-to-collision window (up to 5) are
        /// set. Side repulsion and both time-to-collision modifiers are zero, so with these
        /// settings only same-lane distance repulsion can come out non-zero.
        /// </summary>
        public static Entity CreateHeatmapEntity(EntityCommandBuffer entityCommandBuffer, Entity ownerEntity, AiBehaviourId behaviourId,
            int heatmapIndex)
        {
            // AI Heatmap Settings
            BlobBuilder heatmapSettingBlobBuilder = new BlobBuilder(Allocator.Temp);
            ref AiHeatmapSettingsBlob heatmapSettingsBlob = ref heatmapSettingBlobBuilder.ConstructRoot<AiHeatmapSettingsBlob>();
            heatmapSettingsBlob.heatmapCount = 1;
            heatmapSettingsBlob.heatmapResolution = 32;
            heatmapSettingsBlob.routeObstaclesAreLateralOpponentsOnly = false;
            heatmapSettingsBlob.attractionMapSettings = new AiAttractionMapSettings
            {
                pathCenterAttraction = 0.0f,
                pathCenterHalfWidth = 0.0f,
                racingLimitsAttraction = 0.0f,
                roadSideAttraction = 0.0f,
                attractionDecreaseRate = 0.0f
            };
            heatmapSettingsBlob.repulsionMapSettings = new AiRepulsionMapSettings
            {
                minDistanceForRepulsion = 0.0f,
                maxDistanceForRepulsion = 30.0f,
                minTtcForRepulsion = 0.0f,
                maxTtcForRepulsion = 5.0f,
                sideOpponentRepulsion = 0.0f,
                ttcFrontRepulsionRatioModifier = 0.0f,
                ttcNotInFrontRepulsionRatioModifier = 0.0f,
                opponentExtrapolationTimeStep = 0.0f,
                opponentMaxExtrapolationTime = 0.0f
            };

            // The blob is copied into persistent memory, so the temporary builder can be disposed
            // right after. The resulting reference is stored in the new entity's HeatmapIdentity.
            BlobAssetReference<AiHeatmapSettingsBlob> heatmapSettingsBlobReference = heatmapSettingBlobBuilder.CreateBlobAssetReference<AiHeatmapSettingsBlob>(Allocator.Persistent);
            heatmapSettingBlobBuilder.Dispose();
            return CreateHeatmapEntity(entityCommandBuffer,heatmapSettingsBlobReference, ownerEntity, behaviourId, heatmapIndex);
        }

        /// <summary>
        /// The returned entity is a deferred command-buffer entity, usable only in further commands
        /// on the same buffer until playback.
        /// </summary>
        public static Entity CreateHeatmapEntity(EntityCommandBuffer entityCommandBuffer, BlobAssetReference<AiHeatmapSettingsBlob> heatmapSettingsBlob, Entity ownerEntity, AiBehaviourId behaviourId,
            int heatmapIndex)
        {
            Entity heatmapEntity = entityCommandBuffer.CreateEntity();
            entityCommandBuffer.AddComponent<ActivateTag>(heatmapEntity);
            entityCommandBuffer.AddComponent<HeatMapData>(heatmapEntity);

            DynamicBuffer<AttractionMapElement> attractionMaps = entityCommandBuffer.AddBuffer<AttractionMapElement>(heatmapEntity);
            DynamicBuffer<RepulsionMapElement> repulsionMaps = entityCommandBuffer.AddBuffer<RepulsionMapElement>(heatmapEntity);
            // An uncreated blob gives resolution 0 and leaves both map buffers empty. Otherwise
            // each buffer gets one default cell per column (32 with the default settings), which
            // the per-cell code then indexes directly.
            var resolution = heatmapSettingsBlob.IsCreated ? heatmapSettingsBlob.Value.heatmapResolution : 0;
            for (int i = 0; i < resolution; i++)
            {
                attractionMaps.Add(default);
                repulsionMaps.Add(default);
            }

            entityCommandBuffer.AddBuffer<OpponentRepulsionData>(heatmapEntity);

            // The (byte) cast keeps only the low 8 bits, so an index above 255 wraps.
            entityCommandBuffer.AddComponent(heatmapEntity, new HeatmapIdentity
            {
                heatmapSettingsBlobReference = heatmapSettingsBlob,
                index = new HeatMapIndex { value = (byte)heatmapIndex },
                owner = new HeatMapOwner
                {
                    ownerEntity = ownerEntity,
                    aiBehaviourId = behaviourId
                }
            });

            // Only indices 0 and 1 receive a tag; any other index gets neither.
            if (heatmapIndex == 0)
                entityCommandBuffer.AddComponent(heatmapEntity, new FirstHeatmapTag());
            else if (heatmapIndex == 1) entityCommandBuffer.AddComponent(heatmapEntity, new SecondHeatmapTag());

            entityCommandBuffer.AddBuffer<HeatmapInfluencerRegistered>(heatmapEntity);
            entityCommandBuffer.AddBuffer<HeatmapElementRegistered>(heatmapEntity);
            entityCommandBuffer.AddSharedComponent(heatmapEntity, JobWorkerIndexComponent.CreateWithAutoIncrement());

            return heatmapEntity;
        }

        /// <summary>
        /// Links at most the first two heatmaps; extra arguments are ignored, and missing ones stay
        /// at the default Entity. The owner also gets an empty corridor buffer and opponent
        /// avoidance switched on.
        /// </summary>
        public static void AddHeatmapsComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity, params Entity[] heatmaps)
        {
            var heatmapsEntity = new AiBehaviourHeatmapEntities();
            if (heatmaps.Length > 0) heatmapsEntity.firstHeatmapEntity = heatmaps[0];
            if (heatmaps.Length > 1) heatmapsEntity.secondHeatmapEntity = heatmaps[1];
            entityCommandBuffer.AddComponent(entity, heatmapsEntity);
            entityCommandBuffer.AddBuffer<AttractionCorridor>(entity);
            entityCommandBuffer.AddComponent(entity, new AvoidOpponents
            {
                enabled = true
            });
        }

        public static void AddHeatmapInfluencerComponentsToEntity(EntityCommandBuffer entityCommandBuffer, Entity entity,
            BlobAssetReference<AiHeatmapInfluencerSettingsBlob> heatmapInfluencerSettingsBlob, BlobAssetReference<AnimationCurveBlob> heatmapInfluencerCurvesBlob) 
        {
            // Two separate curve wrappers are built over the same curve blob, one stored as the
            // attraction curve and one as the repulsion curve.
            var curveContainer = new AnimationCurve();
            curveContainer.SetAnimationCurveBlobAssetRef(heatmapInfluencerCurvesBlob);

            var secondCurveContainer = new AnimationCurve();
            secondCurveContainer.SetAnimationCurveBlobAssetRef(heatmapInfluencerCurvesBlob);

            entityCommandBuffer.AddComponent(entity, new AiHeatmapInfluencerSettingsBlobContainer
            {
                BlobReference = heatmapInfluencerSettingsBlob,
                AttractionCurve = curveContainer,
                RepulsionCurve = secondCurveContainer
            });
        }

        /// <summary>
        /// Scales a 0–1 ratio to the full ushort range, e.g. 0.5 → round(32767.5) = 32768 and 1 →
        /// 65535. The ratio must already be in range for the cast to hold; ComputeHeatmapValue
        /// ensures this by clamping.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ushort ComputeHeatmapValueFromRatio(float heatmapRatio)
        {
            return (ushort)math.round(heatmapRatio * ushort.MaxValue);
        }

        internal static ushort ComputeHeatmapValue(float ttcInfluence, float sideInfluence, float distanceInfluence)
        {
            // The three influences are summed, then clamped, e.g. 0.4 + 0.3 + 0.5 = 1.2 → 1 →
            // 65535.
            var heatmapRatio = math.clamp(ttcInfluence + sideInfluence + distanceInfluence, 0.0f, 1.0f);
            return ComputeHeatmapValueFromRatio(heatmapRatio);
        }

        /// <summary>
        /// Shifts the center cell by the distance times cells-per-unit, rounded, then clamps to [0,
        /// resolution - 1]. Example: center 16, ratio 3.2, distance -1.5 gives -4.8, which rounds
        /// to -5, so cell 11.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte GetHeatmapIndexFromDistanceToOrigin(float distanceToOrigin, byte centerIndex, float inverseDistanceRatio, byte mapResolution)
        {
            // A zero distance returns the center cell directly, without clamping.
            if (distanceToOrigin == 0) return centerIndex;
            return (byte)math.clamp(centerIndex + (int)math.round(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1);
        }

        /// <summary>
        /// Floors instead: -4.8 becomes -5 (cell 11 in the example above), while +4.8 becomes 4.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte GetFlooredHeatmapIndexFromDistanceToOrigin(float distanceToOrigin, byte centerIndex, float inverseDistanceRatio, byte mapResolution)
        {
            if (distanceToOrigin == 0) return centerIndex;
            return (byte) math.clamp(centerIndex + (int)math.floor(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1);
        }

        /// <summary>
        /// Ceils instead: -4.8 becomes -4 (cell 12), while +4.8 becomes 5.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static byte GetCeiledHeatmapIndexFromDistanceToOrigin(float distanceToOrigin, byte centerIndex, float inverseDistanceRatio, byte mapResolution)
        {
            if (distanceToOrigin == 0) return centerIndex;
            return (byte) math.clamp(centerIndex + (int)math.ceil(distanceToOrigin * inverseDistanceRatio), 0, mapResolution - 1);
        }
    }
}
