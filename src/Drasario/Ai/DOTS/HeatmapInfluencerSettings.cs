/*
 * Describes heatmap influencers and the settings that decide when a vehicle AI takes them into
 * account, and converts both into DOTS blobs. HeatmapInfluencerData is one serializable entry
 * holding an id, a strength, a width and a probability. HeatmapInfluencerSettings holds a list of
 * those entries plus detection limits and two distance curves. It produces one
 * AiHeatmapInfluencerSettingsBlob under sub id 0 and one AnimationCurveBlob for each CurveSubId
 * value, all under the same _uniqueId. RegisterToDatabase and UnregisterFromDatabase add or remove
 * all of these entries together.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Its getters feed the settings BuildBlob, while _name is read only by ToString.
    /// </summary>
    [System.Serializable]
    public class HeatmapInfluencerData
    {
        public int UniqueId { get { return _uniqueId; } }
        public float MaxInfluence { get { return _maxInfluence; } }
        public float InfluenceWidth { get { return _influenceWidth; } }
        public float InfluenceProbabilityNormalized { get { return _influenceProbabilityNormalized; } }

        public override string ToString()
        {
            // The probability is printed as a percentage, so 0.25 prints as 25; with the defaults
            // the result is "Dash panel[101] strength:1 width:1 Proba:0%".
            return string.Format("{0}[{1}] strength:{2} width:{3} Proba:{4}%", _name, _uniqueId.ToString(), _maxInfluence.ToString(), _influenceWidth.ToString(), _influenceProbabilityNormalized * 100);
        }

        [DtdSerializeField, SerializeField]
        [Tooltip("ID of the HeatmapInfluencerSettings")]
        private int _uniqueId = 101;

        [DtdSerializeField, SerializeField]
        [Tooltip("Name of the given influence. Used for editor only")]
        string _name = "Dash panel";

        [DtdSerializeField, SerializeField]
        [Tooltip("The influence at the position of the influencer")]
        float _maxInfluence = 1.0f;

        [DtdSerializeField, SerializeField]
        [Tooltip("The influence width (in m) that is going to be projected on the heatmap")]
        float _influenceWidth = 1.0f;

        /// <summary>
        /// Range limits the inspector slider to [0,1] but does not clamp values set in other ways;
        /// with no initializer the default is 0.
        /// </summary>
        [DtdSerializeField, SerializeField, Range(0.0f, 1.0f)]
        [Tooltip("The normalized influence probability to know if the influence should be taken into account or not.")]
        float _influenceProbabilityNormalized;
    }

    /// <summary>
    /// The AnimationCurveBlob BuildBlob is implemented twice, once explicitly and once publicly,
    /// with the explicit one forwarding to the public one; the settings blob methods are explicit
    /// only, so they can be reached only through that interface.
    /// </summary>
    public class HeatmapInfluencerSettings : IAISettings, IBlobifiableWithInfo<AiHeatmapInfluencerSettingsBlob>, IBlobifiable<AnimationCurveBlob>
    {
        #region Public Accessors

        public int UniqueId => _uniqueId;
        public string Name => _name;
        public float DetectionMaxDistance => _detectionMaxDistance;
        public float DetectionMinDistance => _detectionMinDistance;
        public float DetectionMaxAngle => _detectionMaxAngle;

        #endregion

        public override string ToString()
        {
            return string.Format("{0}[{1}]", _name, _uniqueId.ToString());
        }

        #region IBlobifiableWithInfo implementation

        /// <summary>
        /// The scalar detection values are written before the list is checked, so they are present
        /// even when no influencers exist; the default angle of 10 degrees is stored as a cosine of
        /// about 0.985.
        /// </summary>
        void IBlobifiableWithInfo<AiHeatmapInfluencerSettingsBlob>.BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var blob = ref blobBuilder.ConstructRoot<AiHeatmapInfluencerSettingsBlob>();
            blob.DetectionMaxDistance = _detectionMaxDistance;
            blob.DetectionMinDistance = _detectionMinDistance;
            // The angle is given in degrees and converted to radians before math.cos, so the
            // default of 10 is read as 10 degrees.
            blob.DetectionCosinusMaxAngle = math.cos(math.radians(_detectionMaxAngle));

            // A null list is treated the same as an empty one.
            int influencerCount = _heatmapInfluencerCollection != null ? _heatmapInfluencerCollection.Count : 0;
            if (influencerCount <= 0)
            {
                IDrasarioLogger.LogWarning<AiLoggerTag>("The heatmap influencer collection is null or empty. The settings blob will not contained some.");
                // Returning here leaves HeatmapInfluencerCollection unallocated, so the blob
                // carries no influencer array.
                return;
            }
            // The array is sized from the count taken above and filled in list order, so blob
            // index i matches list index i; the editor-only name is not copied.
            BlobBuilderArray<AiHeatmapInfluencerData> drasarioHeatmapInfluencerCollection = blobBuilder.Allocate<AiHeatmapInfluencerData>(ref blob.HeatmapInfluencerCollection, influencerCount);
            for (int i = 0; i < influencerCount; ++i)
            {
                drasarioHeatmapInfluencerCollection[i] = new AiHeatmapInfluencerData
                {
                    Id = _heatmapInfluencerCollection[i].UniqueId,
                    MaxInfluence = _heatmapInfluencerCollection[i].MaxInfluence,
                    InfluenceWidth = _heatmapInfluencerCollection[i].InfluenceWidth,
                    InfluenceProbabilityNormalized = _heatmapInfluencerCollection[i].InfluenceProbabilityNormalized
                };
            }
        }

        BlobifiableInfo IBlobifiableWithInfo<AiHeatmapInfluencerSettingsBlob>.GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<AiHeatmapInfluencerSettingsBlob>(_uniqueId, 0);
        }
        #endregion

        #region IBlobifiable implementation for AnimationCurve

        void IBlobifiable<AnimationCurveBlob>.BuildBlob(ref BlobBuilder blobBuilder, in BlobifiableInfo blobifiableInfo)
        {
            // Forwards to the public overload, where the SubId carried by blobifiableInfo selects
            // which curve is built.
            BuildBlob(ref blobBuilder, blobifiableInfo);
        }

        public void BuildBlob(ref BlobBuilder blobBuilder, in BlobifiableInfo blobifiableInfo)
        {
            ref var blob = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();
            // SubId is cast straight to CurveSubId; any value other than AttractionCurve or
            // RepulsionCurve makes GetAnimationCurve throw.
            AnimationCurve curveToFit = GetAnimationCurve((CurveSubId)blobifiableInfo.SubId);
            // An unassigned curve still leaves an empty root constructed instead of failing the
            // build.
            if (curveToFit != null)
            {
                CurveConversion.FillAnimationCurveBlob(curveToFit, ref blobBuilder, ref blob);
            }
        }

        private AnimationCurve GetAnimationCurve(CurveSubId curveId)
        {
            switch(curveId)
            {
                case CurveSubId.AttractionCurve:
                    return _heatmapAttractionBasedOnDistance;
                case CurveSubId.RepulsionCurve:
                    return _heatmapRepulsionBasedOnDistance;
                default:
                    // Count and any undefined value end up here, so a new curve needs both an enum
                    // entry placed before Count and a case in this switch.
                    throw new NotImplementedException(string.Format("The curve id {0} is unknown. Please add an implementation " +
                        "in the VehicleAiHeatmapInfluencerSettings class", curveId));
            }
        }
        #endregion

        #region IBlobAssetDatabaseRegistrar implementation

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd(this, blobAssetDatabase);

            // Iterates sub ids 0 and 1, adding one curve entry per CurveSubId value before Count,
            // next to the settings blob added just above.
            for (CurveSubId subId = CurveSubId.AttractionCurve; subId < CurveSubId.Count; ++subId)
            {
                BlobifiableHelpers.TryAdd(_uniqueId, (int)subId, this, blobAssetDatabase);
            }
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // Removal mirrors registration: first the settings blob, then each curve entry by
            // AnimationCurveBlob type and the same id and sub id pairs.
            BlobifiableHelpers.TryRemove<AiHeatmapInfluencerSettingsBlob>(this, blobAssetDatabase);

            for (CurveSubId subId = CurveSubId.AttractionCurve; subId < CurveSubId.Count; ++subId)
            {
                BlobifiableHelpers.TryRemove<AnimationCurveBlob>(_uniqueId, (int)subId, blobAssetDatabase);
            }
        }
        #endregion
        #region Serialized Fields

        /// <summary>
        /// The values double as blob sub ids, and Count must stay last because both registration
        /// loops stop at it.
        /// </summary>
        public enum CurveSubId
        {
            AttractionCurve,
            RepulsionCurve,
            Count
        }

        [DtdSerializeField, SerializeField]
        [Tooltip("ID of the HeatmapInfluencerSettings")]
        private int _uniqueId = 100;

        [DtdSerializeField, SerializeField]
        [Tooltip("Name of the settings, used for editor only")]
        private string _name = "Heatmap Influence Settings";
        [DtdSerializeField, SerializeField]
        [Tooltip("Collection of all available influencers in the projet")]
        List<HeatmapInfluencerData> _heatmapInfluencerCollection;

        /// <summary>
        /// Min(0) blocks negative values in the inspector only; together with the minimum distance,
        /// which defaults to 0, it sets a 0 to 40 m detection band.
        /// </summary>
        [DtdSerializeField, SerializeField, Min(0)]
        [Tooltip("Maximal distance before the heatmap influencer is taken into account")]
        float _detectionMaxDistance = 40;

        [DtdSerializeField, SerializeField, Min(0)]
        [Tooltip("Minimal distance to have for the heatmap influencer is taken into account")]
        float _detectionMinDistance;

        /// <summary>
        /// Entered in degrees; the blob stores only the cosine computed in BuildBlob.
        /// </summary>
        [DtdSerializeField, SerializeField]
        [Tooltip("Maximal angle, based on the forward of the vehicle, the heatmap influencer can have to be taken into account by the IA")]
        float _detectionMaxAngle = 10;

        [DtdSerializeField, SerializeField]
        [Tooltip("Curve that represent the repulsion [0.0f, 1.0f] generated based on the distance of the influencer.")]
        AnimationCurve _heatmapRepulsionBasedOnDistance;

        [DtdSerializeField, SerializeField]
        [Tooltip("Curve that represent the attraction [0.0f, 1.0f] generated based on the distance of the influencer")]
        AnimationCurve _heatmapAttractionBasedOnDistance;

        #endregion
    }
}
