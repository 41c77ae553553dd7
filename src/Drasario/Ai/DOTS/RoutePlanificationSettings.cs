/*
 * Holds the route-planning thresholds that decide when heatmap areas count as obstacles and when
 * steering target candidates share a heatmap range, and bakes them into an
 * AiRoutePlanificationParametersBlob. BuildBlob copies the four values without changing them.
 * RegisterToDatabase and UnregisterFromDatabase add and remove the blob by passing this instance
 * with the blob type to BlobifiableHelpers, and GetBlobifiableInfo pairs that type with _uniqueId.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class RoutePlanificationSettings : IAISettings, IBlobAssetDatabaseRegistrar, IBlobifiable, IBlobifiableWithInfo<AiRoutePlanificationParametersBlob>
    {
        [Tooltip("ID of the RoutePlanificationSettings")]
        [DtdSerializeField]
        [SerializeField]
        private int _uniqueId = 500;

        [Tooltip("Minimum heatmap repulsion ratio to be considered an obstacle.")]
        [DtdSerializeField]
        [SerializeField]
        [Range(0f, 1f)]
        private float _minRepulsionRatioForObstacles = 1f;

        [Tooltip("Indicates the maximum index difference two SteeringTargetCandidate can have to be be consider in the same heatmap range\n" +
                 "1 represents a contiguous zone.")]
        [DtdSerializeField]
        [SerializeField]
        [Min(1)]
        private int _maxHeatmapIndexDifference = 1;

        [Tooltip("Indicates the maximum attraction difference two SteeringTargetCandidate can have to be consider in the same heatmap range.\n" +
                 "The higher the difference, the more heterogeneous the attraction will be in the same zone.")]
        [DtdSerializeField]
        [SerializeField]
        [Range(0f, 1f)]
        private float _maxHeatmapAttractionRatioDifference = .1f;

        [Tooltip("Indicates which method is used to compute HasRouteObstacle.\n" +
                 "If true, only heatmap repulsion areas flagged as lateral opponents are considered obstacles (this prevent the use of non-opponent obstacles).\n" +
                 "Else every heatmap area whose repulsion exceed MinRepulsionRatioForObstacles are considered obstacles.")]
        [DtdSerializeField]
        [SerializeField]
        private bool _routeObstaclesAreLateralOpponentsOnly;

        public int UniqueId => _uniqueId;

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<AiRoutePlanificationParametersBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<AiRoutePlanificationParametersBlob>(this, blobAssetDatabase);
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var routePlanificationBlob = ref blobBuilder.ConstructRoot<AiRoutePlanificationParametersBlob>();

            // The names differ at this step: the serialized ratio lands in
            // MinRepulsionRatioConsideredAnObstacle.
            routePlanificationBlob.MinRepulsionRatioConsideredAnObstacle = _minRepulsionRatioForObstacles;
            routePlanificationBlob.MaxHeatmapIndexDifference = _maxHeatmapIndexDifference;
            routePlanificationBlob.MaxHeatmapAttractionRatioDifference = _maxHeatmapAttractionRatioDifference;
            routePlanificationBlob.RouteObstaclesAreLateralOpponentsOnly = _routeObstaclesAreLateralOpponentsOnly;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Keys the blob by its type and _uniqueId, which defaults to 500.
            return BlobifiableInfo.CreateBlobifiableInfo<AiRoutePlanificationParametersBlob>(_uniqueId);
        }
    }
}
