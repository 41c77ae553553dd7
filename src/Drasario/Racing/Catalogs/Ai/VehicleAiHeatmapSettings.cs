/*
 * Stores heatmap settings, made of a resolution plus nested attraction and repulsion parameter
 * groups, and flattens them into an AiHeatmapSettingsBlob. VehicleAiHeatmapSettings owns one
 * VehicleAiHeatmapSettingsData, which owns one attraction and one repulsion data object. BuildBlob
 * reads through that chain and fills the blob root's two nested structs field by field.
 * GetBlobifiableInfo keys the blob type by the int form of the id. Data fields and blob fields
 * pair up by name, so a new setting needs a field and getter in a data class and a matching line
 * in BuildBlob.
 */
using Drasario.Ai.DOTS;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using JetBrains.Annotations;
using Unity.Entities;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiHeatmapSettings : IUnique, IBlobifiableWithInfo<AiHeatmapSettingsBlob>
    {
        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public VehicleAiHeatmapSettingsData Data => _data;

        [DtdSerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        private string _name = "Heatmap Settings";
        [DtdSerializeField]
        private VehicleAiHeatmapSettingsData _data = new VehicleAiHeatmapSettingsData();

        public override string ToString()
        {
            // Formats as the name followed by the id in brackets, matching the other settings
            // classes.
            return $"{_name}[{UniqueId}]";
        }

        #region IBlobifiableWithInfo

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // The root holds only a byte and two value structs, so everything is assigned in place
            // and nothing else is allocated in the blob.
            ref AiHeatmapSettingsBlob heatmapSettingsBlob = ref blobBuilder.ConstructRoot<AiHeatmapSettingsBlob>();
            // The int is narrowed to a byte. In the default unchecked context, values above 255
            // wrap: 256 gives 0 and 300 gives 44. The default of 64 fits.
            heatmapSettingsBlob.heatmapResolution = (byte)Data.HeatmapResolution;

            // Attraction data.
            VehicleAiAttractionMapSettingsData attractionSettingsData = Data.AttractionSettingsData;
            // Built as a whole struct value and assigned in one step, copying all five attraction
            // values.
            heatmapSettingsBlob.attractionMapSettings = new AiAttractionMapSettings
            {
                pathCenterAttraction = attractionSettingsData.PathCenterAttraction,
                pathCenterHalfWidth = attractionSettingsData.PathCenterHalfWidth,
                racingLimitsAttraction = attractionSettingsData.RacingLimitsAttraction,
                roadSideAttraction = attractionSettingsData.RoadSideAttraction,
                attractionDecreaseRate = attractionSettingsData.AttractionDecreaseRate,
            };

            // Repulsion data.
            VehicleAiRepulsionMapSettingsData repulsionSettingsData = Data.RepulsionSettingsData;
            // Object-initializer names, not declaration order, decide where each of the nine
            // values lands. The repulsion data class declares them in a different order.
            heatmapSettingsBlob.repulsionMapSettings = new AiRepulsionMapSettings
            {
                minDistanceForRepulsion = repulsionSettingsData.MinDistanceForRepulsion,
                maxDistanceForRepulsion = repulsionSettingsData.MaxDistanceForRepulsion,
                minTtcForRepulsion = repulsionSettingsData.MinTtcForRepulsion,
                maxTtcForRepulsion = repulsionSettingsData.MaxTtcForRepulsion,
                sideOpponentRepulsion = repulsionSettingsData.SideOpponentRepulsion,
                ttcFrontRepulsionRatioModifier = repulsionSettingsData.TtcFrontRepulsionRatioModifier,
                ttcNotInFrontRepulsionRatioModifier = repulsionSettingsData.TtcNotInFrontRepulsionRatioModifier,
                opponentExtrapolationTimeStep = repulsionSettingsData.OpponentExtrapolationTimeStep,
                opponentMaxExtrapolationTime = repulsionSettingsData.OpponentMaxExtrapolationTime,
            };
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiHeatmapSettingsBlob>((int)_uniqueId);
        }
        
        #endregion
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiHeatmapSettingsData
    {
        [DtdSerializeField]
        private int _heatmapResolution = 64;
        [DtdSerializeField]
        private VehicleAiAttractionMapSettingsData _attractionMapSettingsData = new VehicleAiAttractionMapSettingsData();
        [DtdSerializeField]
        private VehicleAiRepulsionMapSettingsData _repulsionMapSettingsData = new VehicleAiRepulsionMapSettingsData();

        public int HeatmapResolution => _heatmapResolution;
        public VehicleAiAttractionMapSettingsData AttractionSettingsData => _attractionMapSettingsData;
        public VehicleAiRepulsionMapSettingsData RepulsionSettingsData => _repulsionMapSettingsData;
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiAttractionMapSettingsData
    {
        [DtdSerializeField]
        private float _pathCenterAttraction = 0.35f;
        [DtdSerializeField]
        private float _pathCenterHalfWidth = 1.3f;
        [DtdSerializeField]
        private float _racingLimitsAttraction = 0.2f;
        [DtdSerializeField]
        private float _roadSideAttraction = 0.06f;
        [DtdSerializeField]
        private float _attractionDecreaseRate = 0.03f;

        public float PathCenterAttraction => _pathCenterAttraction;
        public float PathCenterHalfWidth => _pathCenterHalfWidth;
        public float RacingLimitsAttraction => _racingLimitsAttraction;
        public float RoadSideAttraction => _roadSideAttraction;
        public float AttractionDecreaseRate => _attractionDecreaseRate;
    }

    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class VehicleAiRepulsionMapSettingsData
    {
        [Tooltip("Minimum TTC before the repulsion is at its highest (in s).")]
        [DtdSerializeField]
        private float _minTtcForRepulsion = 2f;
        [Tooltip("Maximum TTC before the repulsion is null (in s).")]
        [DtdSerializeField]
        private float _maxTtcForRepulsion = 6f;
        [Tooltip("Ratio modifier for the repulsion of opponent in front of the AI. This modifier is applied when " +
                 "the target is within a range in front of the owner and the target's bound is overlapping with the " +
                 "owner's bound on the X axis.")]
        [DtdSerializeField]
        private float _ttcFrontRepulsionRatioModifier = 1f;
        [Tooltip("Ratio modifier for the repulsion of opponent that are not in front of the AI. This modifier is " +
                 "applied when the target is anywhere but in front of the owner. See 'Ttc Front Repulsion Ratio " +
                 "Modifier' description for the 'front' definition.")]
        [DtdSerializeField]
        private float _ttcNotInFrontRepulsionRatioModifier = 0.33f;
        [Tooltip("Minimum nose to tail distance before the repulsion is at its highest (in m).")]
        [DtdSerializeField]
        private float _minDistanceForRepulsion = 0.2f;
        [Tooltip("Maximum nose to tail distance before the repulsion is null (in m).")]
        [DtdSerializeField]
        private float _maxDistanceForRepulsion = 1.5f;
        [Tooltip("Repulsion value of the opponent that are on the side of the AI.")]
        [DtdSerializeField]
        private float _sideOpponentRepulsion = 1f;
        [Tooltip("Maximum extrapolation time of the opponent bound projected on the heatmap (in s).")]
        [DtdSerializeField]
        private float _opponentMaxExtrapolationTime = 1f;
        [Tooltip("Extrapolation time step of the opponent bound projected on the heatmap (in s).")]
        [DtdSerializeField]
        private float _opponentExtrapolationTimeStep = 0.05f;

        /// <summary>
        /// Read-only getters; BuildBlob reads every one of them into AiRepulsionMapSettings.
        /// </summary>
        public float MinTtcForRepulsion => _minTtcForRepulsion;
        public float MaxTtcForRepulsion => _maxTtcForRepulsion;
        public float TtcFrontRepulsionRatioModifier => _ttcFrontRepulsionRatioModifier;
        public float TtcNotInFrontRepulsionRatioModifier => _ttcNotInFrontRepulsionRatioModifier;
        public float MinDistanceForRepulsion => _minDistanceForRepulsion;
        public float MaxDistanceForRepulsion => _maxDistanceForRepulsion;
        public float SideOpponentRepulsion => _sideOpponentRepulsion;
        public float OpponentMaxExtrapolationTime => _opponentMaxExtrapolationTime;
        public float OpponentExtrapolationTimeStep => _opponentExtrapolationTimeStep;
    }
}
