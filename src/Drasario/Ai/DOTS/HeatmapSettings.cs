/*
 * Holds the heatmap layout (count and resolution), the attraction weights for regions of the path
 * and the repulsion thresholds for nearby opponents, and packs them into one
 * AiHeatmapSettingsBlob. BuildBlob groups the attraction fields into an AiAttractionMapSettings
 * value and the repulsion fields into an AiRepulsionMapSettings value inside that blob. The blob
 * is identified by _uniqueId (default 400) with sub id 0 and is added to or removed from the blob
 * asset database through BlobifiableHelpers.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class HeatmapSettings : IAISettings, IBlobifiableWithInfo<AiHeatmapSettingsBlob>
    {
        #region Public methods

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<AiHeatmapSettingsBlob>(this, blobAssetDatabase);
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref AiHeatmapSettingsBlob blob = ref blobBuilder.ConstructRoot<AiHeatmapSettingsBlob>();
            // Count and resolution are stored as bytes, and the explicit cast keeps only the low 8
            // bits: a resolution of 256 would become 0 and 300 would become 44, while the default
            // 64 fits.
            blob.heatmapCount = (byte)_heatmapCount;
            blob.heatmapResolution = (byte)_heatmapResolution;
            // The obstacle mode flag has no initializer, so it reaches the blob as false unless it
            // is set in the inspector.
            blob.routeObstaclesAreLateralOpponentsOnly = _routeObstaclesAreLateralOpponentsOnly;
            // _attractionDecreaseRate also has no initializer, so it is written as 0 unless it is
            // set in the inspector.
            blob.attractionMapSettings = new AiAttractionMapSettings
            {
                pathCenterAttraction = _pathCenterAttraction,
                pathCenterHalfWidth = _pathCenterHalfWidth,
                racingLimitsAttraction = _racingLimitsAttraction,
                roadSideAttraction = _roadSideAttraction,
                attractionDecreaseRate = _attractionDecreaseRate
            };

            // With the defaults, repulsion spans 0.2 m to 1.5 m of nose to tail distance and 2 s
            // to 6 s of time to collision; every value is copied unchanged into the nested
            // repulsion settings.
            blob.repulsionMapSettings = new AiRepulsionMapSettings
            {
                minDistanceForRepulsion = _minDistanceForRepulsion,
                maxDistanceForRepulsion = _maxDistanceForRepulsion,
                minTtcForRepulsion = _minTtcForRepulsion,
                maxTtcForRepulsion = _maxTtcForRepulsion,
                sideOpponentRepulsion = _sideOpponentRepulsion,
                ttcFrontRepulsionRatioModifier = _ttcFrontRepulsionRatioModifier,
                ttcNotInFrontRepulsionRatioModifier = _ttcNotInFrontRepulsionRatioModifier,
                opponentExtrapolationTimeStep  = _opponentExtrapolationTimeStep,
                opponentMaxExtrapolationTime = _opponentMaxExtrapolationTime
            };
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiHeatmapSettingsBlob>(_uniqueId, 0);
        }
        #endregion

        #region Serialized Fields

        /// <summary>
        /// BuildBlob output is identified by this id together with sub id 0.
        /// </summary>
        [DtdSerializeField, SerializeField]
        [Tooltip("ID of the HeatmapSettings")]
        int _uniqueId = 400;

        /// <summary>
        /// Must stay between 0 and 255 because BuildBlob narrows it to a byte.
        /// </summary>
        [DtdSerializeField, SerializeField]
        int _heatmapCount = 1;

        /// <summary>
        /// The default 64 stays under the 255 limit imposed by the byte cast.
        /// </summary>
        [DtdSerializeField, SerializeField]
        int _heatmapResolution = 64;

        [Header("Attraction")]
        [DtdSerializeField, SerializeField]
        [Tooltip("The attraction corresponding to the center of the path [0;1].")]
        float _pathCenterAttraction = 0.35f;

        [DtdSerializeField, SerializeField]
        [Tooltip("The half width (m) of the attraction of the center of the path.")]
        float _pathCenterHalfWidth = 1.3f;

        [DtdSerializeField, SerializeField]
        [Tooltip("The attraction of the racing limits of the path (except the center) [0;1].")]
        float _racingLimitsAttraction = 0.2f;

        [DtdSerializeField, SerializeField]
        [Tooltip("The attraction of the road side part of the path [0;1]..")]
        float _roadSideAttraction = 0.06f;

        [DtdSerializeField, SerializeField]
        [Tooltip("The decrease rate of the racing line attraction from the center of the path.(The more it is far from the center, the more the attraction is reduced).")]
        float _attractionDecreaseRate;


        [Header("Repulsion")]
        // Distance to consider between two vehicles.
        // -Min distance
        // -Max distance
        // -Time to collision
        // -repulsion value for vehicles side
        // -Repulsion value for vehicle on front, lateral or rear.

        [DtdSerializeField, SerializeField]
        [Tooltip("Minimum TTC before the repulsion is at its highest (in s).")]
        float _minTtcForRepulsion = 2;

        [DtdSerializeField, SerializeField]
        [Tooltip("Maximum TTC before the repulsion is null (in s).")]
        float _maxTtcForRepulsion = 6;

        /// <summary>
        /// By default opponents in front keep ratio 1 while all others get 0.33.
        /// </summary>
        [DtdSerializeField, SerializeField]
        [Tooltip("Ratio modifier for the repulsion of opponent in front of the AI. This modifier is applied when the target is within a range in front of the owner and the target's bound is overlapping with the owner's bound on the X axis.")]
        float _ttcFrontRepulsionRatioModifier = 1;

        [DtdSerializeField, SerializeField]
        [Tooltip("Ratio modifier for the repulsion of opponent that are not in front of the AI. This modifier is applied when the target is anywhere but in front of the owner. See 'Ttc Front Repulsion Ratio Modifier' description for the 'front' definition.")]
        float _ttcNotInFrontRepulsionRatioModifier = 0.33f;

        [DtdSerializeField, SerializeField]
        [Tooltip("Minimum nose to tail distance before the repulsion is at its highest (in m).")]
        float _minDistanceForRepulsion = 0.2f;

        [DtdSerializeField, SerializeField]
        [Tooltip("Maximum nose to tail distance before the repulsion is null (in m).")]
        float _maxDistanceForRepulsion = 1.5f;

        [DtdSerializeField, SerializeField]
        [Tooltip("Repulsion value of the opponent that are on the side of the AI.")]
        float _sideOpponentRepulsion = 1;

        [DtdSerializeField, SerializeField]
        [Tooltip("Indicates which method is used to compute HasRouteObstacle.\nIf true, only heatmap repulsion areas flagged as lateral opponents are considered obstacles (this prevent the use of non-opponent obstacles).\nElse every heatmap area whose repulsion exceed MinRepulsionRatioForObstacles are considered obstacles.")]
        bool _routeObstaclesAreLateralOpponentsOnly;

        /// <summary>
        /// Copied into the repulsion settings together with the time step below; the defaults are a
        /// 1 s maximum and a 0.05 s step.
        /// </summary>
        [DtdSerializeField, SerializeField]
        [Tooltip("Maximum extrapolation time of the opponent bound projected on the heatmap (in s).")]
        float _opponentMaxExtrapolationTime = 1f;

        [DtdSerializeField, SerializeField]
        [Tooltip("Extrapolation time step of the opponent bound projected on the heatmap (in s).")]
        float _opponentExtrapolationTimeStep = 0.05f;

        #endregion
    }
}
