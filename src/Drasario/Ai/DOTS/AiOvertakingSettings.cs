using System;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Settings edited in the editor are serialized, then packed by BuildBlob into
    /// AiOvertakingSettingsBlob for Burst code to read. A field that is added here but not copied
    /// in BuildBlob never reaches the runtime.
    /// </summary>
    [Serializable]
    public class AiOvertakingSettings : IUnique, IAISettings, IBlobifiableWithInfo<AiOvertakingSettingsBlob>
    {        
        #region Fields
        /// <summary>
        /// Unique ID
        /// </summary>
        [DtdSerializeField, SerializeField]
        private UniqueId _uniqueId = UniqueId.NeedsRegistration;

        /// <summary>
        /// The name is only used by ToString for display. It is not part of the blob and not part
        /// of the blob's identity.
        /// </summary>
        [DtdSerializeField]
        private string _name = "Overtaking Settings"; 

        /// <summary>
        /// Specific lateral deviation changed speed when the ai is currently overtaking.
        /// </summary>
        [Tooltip("Specific lateral deviation changed speed when the ai is currently overtaking."), DtdSerializeField, SerializeField] 
        private float _maxOvertakingPathLateralDeviationChangeSpeed;

        /// <summary>
        /// The distance range (m) allowed for the opponents to be candidates
        /// </summary>
        [Tooltip("The distance range (m) allowed for the opponents to be candidates"), DtdSerializeField, SerializeField]
        private Vector2 _candidatesPathDistanceRange = new Vector2(-5f, 20f);

        /// <summary>
        /// The maximum Time To Collision that the opponents can have to be considered as an overtaking candidate.
        /// (Candidate = opponent that should be checked to know if they can really be overtaken)
        /// </summary>
        [Tooltip("The maximum Time To Collision that the opponents can have to be considered as an overtaking candidate. (Candidate = opponent that should be checked to know if they can really be overtaken)"),DtdSerializeField, SerializeField] 
        private float _maxTtcForOvertakingCandidates = 4f;
        
        /// <summary>
        /// The maximum Time To Collision that the opponents can have to be considered as an overtaking target.
        /// (Target = opponent that might be overtaken soon)
        /// </summary>
        [Tooltip("The maximum Time To Collision that the opponents can have to be considered as an overtaking target. (Target = opponent that might be overtaken soon)"), DtdSerializeField, SerializeField] 
        private float _maxTtcForOvertakingTargets = 3f;
        
        /// <summary>
        /// The distance (m) of the traversal on the racing line to compute a corridor data.
        /// </summary>
        [Tooltip("The distance (m) of the traversal on the racing line to compute a corridor data."), DtdSerializeField, SerializeField] 
        private float _corridorTraversalDistance = 100f;
        
        /// <summary>
        /// The distance (m) of a the traversal steps to compute a corridor data.
        /// </summary>
        [Tooltip("The distance (m) of a the traversal steps to compute a corridor data."), DtdSerializeField, SerializeField] 
        private float _corridorTraversalDistanceStep = 5f;

        /// <summary>
        /// The maximum velocity (m/s) for an opponent to be considered as slow. Which means that it is urgent to overake.
        /// </summary>
        [Tooltip("The maximum velocity (m/s) for an opponent to be considered as slow. Which means that it is urgent to overake."), DtdSerializeField, SerializeField] 
        private float _maxVelocityToBeConsideredSlow = 5f; // In m/s

        /// <summary>
        /// The minimum distance of the corridor to be considered as valid for the slow opponents.
        /// </summary>
        [Tooltip("The minimum distance of the corridor to be considered as valid for the slow opponents."),  DtdSerializeField, SerializeField]
        private float _slowOpponentsMinValidCorridorDistance = 4f;

        /// <summary>
        /// The maximum Time To Collision to start overtaking.
        /// </summary>
        [Tooltip("The maximum Time To Collision to start overtaking."), DtdSerializeField, SerializeField]
        private float _maxTtcToStartOvertaking = 3f;

        /// <summary>
        /// An additional distance (m) to check for the corridor to be valid.
        /// </summary>
        [Tooltip("An additional distance (m) to check for the corridor to be valid."), DtdSerializeField, SerializeField]
        private float _corridorAdditionalDistanceToCheck = 10f;

        /// <summary>
        /// If the Time To Collision is inferior to this value, it is not safe to come closer to the target.
        /// </summary>
        [Tooltip("If the Time To Collision is inferior to this value, it is not safe to come closer to the target."), DtdSerializeField, SerializeField]
        private float _minSafeTtc = 0.7f;

        /// <summary>
        /// The minimum nose to tail to finish the overtaking. Should be negative because the overtaker should be ahead of the overtaken.
        /// </summary>
        [Tooltip("The minimum nose to tail to finish the overtaking. Should be negative because the overtaker should be ahead of the overtaken."), DtdSerializeField, SerializeField]
        private float _minNoseToTailToFinishOvertaking = -1f;

        /// <summary>
        /// Indicates the maximum repulsion an element in the heatmap should have to be considered in an overtaking route range
        /// </summary>
        [Tooltip("Indicates the maximum repulsion an element in the heatmap should have to be considered in an overtaking route range"), DtdSerializeField, SerializeField
         , Range(0, 1)]
        private float _maxRepulsionForOvertakingRouteRange = 0.1f;

        /// <summary>
        /// Indicates the minimum score i.e. [(total attraction - total repulsion) / rangeWidth] an element in the heatmap should have to be considered as an overtaking route range
        /// </summary>
        [Tooltip("Indicates the minimum score i.e. [(total attraction - total repulsion) / rangeWidth] an element in the heatmap should have to be considered as an overtaking route range"), DtdSerializeField, SerializeField
         , Range(0, 1)]
        private float _minScoreForValidOvertakingRouteRange = 0.1f;

        /// <summary>
        /// Indicates the maximum score an overtaking target can have depending on several conditions (distance, ttc, lateral deviation, etc). 
        /// </summary>
        [Header("Overtaking target score")]
        [Tooltip("Indicates the maximum score an overtaking target can have depending on several conditions (distance, ttc, lateral deviation, etc).")]
        [DtdSerializeField, SerializeField]
        private float _maxScoreForOvertakingTargetPriority;

        /// <summary>
        /// Indicates the total weight [0, 1] the distance between the overtaker and the target will be.
        /// </summary>
        [Tooltip("Indicates the total weight [0, 1] the distance between the overtaker and the target will be.")]
        [DtdSerializeField, SerializeField, Range(0f, 1f)]
        private float _weightDistanceScore;

        /// <summary>
        /// Indicates the total weight [0, 1] the ttc between the overtaker and the target will be.
        /// </summary>
        [Tooltip("Indicates the total weight [0, 1] the ttc between the overtaker and the target will be.")]
        [DtdSerializeField, SerializeField, Range(0f, 1f)]
        private float _weightTTCScore;

        /// <summary>
        /// Indicates the total weight [0, 1] the lateral deviation between the overtaker and the target will be.
        /// </summary>
        [Tooltip("Indicates the total weight [0, 1] the lateral deviation between the overtaker and the target will be.")]
        [DtdSerializeField, SerializeField, Range(0f, 1f)]
        private float _weightLateralDeviationScore;

        /// <summary>
        /// Indicates the total weight [0, 1] the delta velocity between the overtaker and the target will be.
        /// </summary>
        [Tooltip("Indicates the total weight [0, 1] the delta velocity between the overtaker and the target will be.")]
        [DtdSerializeField, SerializeField, Range(0f, 1f)]
        private float _weightDeltaVelocityScore;

        /// <summary>
        /// Indicates the maximum distance the target could have with the overtaker to be considered as a target.
        /// </summary>
        [Tooltip("Indicates the maximum distance the target could have with the overtaker to be considered as a target.")]
        [DtdSerializeField, SerializeField]
        private float _maxDistanceScore;

        /// <summary>
        /// Indicates the maximum ttc the target could have with the overtaker to be considered as a target.
        /// </summary>
        [Tooltip("Indicates the maximum ttc the target could have with the overtaker to be considered as a target.")]
        [DtdSerializeField, SerializeField]
        private float _maxTtcScore;

        /// <summary>
        /// Indicates the maximum lateral deviation the target could have with the overtaker to be considered as a target.
        /// </summary>
        [Tooltip("Indicates the maximum lateral deviation the target could have with the overtaker to be considered as a target.")]
        [DtdSerializeField, SerializeField]
        private float _maxLateralDeviation;

        /// <summary>
        /// Indicates the maximum delta velocity (m/s) the target could have with the overtaker to be considered as a target.
        /// </summary>
        [Tooltip("Indicates the maximum delta velocity (m/s) the target could have with the overtaker to be considered as a target.")]
        [DtdSerializeField, SerializeField]
        private float _maxDeltaVelocity;
        #endregion

        #region Properties
        /// <summary>
        /// The ID starts as NeedsRegistration and is cast to int in GetBlobifiableInfo. It must be
        /// assigned before registering, or every unregistered settings asset shares the same blob
        /// key.
        /// </summary>
        public UniqueId UniqueId => _uniqueId;
        #endregion

        #region Public Method
        /// <summary>
        /// This method allow getting the config name of this settings.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // An example of the output is "Overtaking Settings[<id>]". This is only used as a
            // label for the config.
            return _name + "[" + UniqueId.ToString() + "]";
        }

        #region IBlobifiable
        /// <summary>
        /// ConstructRoot makes the blob root, so the builder must be fresh for this asset. Every
        /// field is copied by value, and later edits to this object do not reach a blob that has
        /// already been built.
        /// </summary>
        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var aiOvertakingSettingsBlob = ref blobBuilder.ConstructRoot<AiOvertakingSettingsBlob>();
            aiOvertakingSettingsBlob.maxOvertakingPathLateralDeviationChangeSpeed =
                _maxOvertakingPathLateralDeviationChangeSpeed;
            // Vector2 is converted to float2 on assignment, so x stays the lower bound, for
            // example -5 m behind, and y stays the upper bound, for example 20 m ahead.
            aiOvertakingSettingsBlob.candidatesPathDistanceRange = _candidatesPathDistanceRange;
            aiOvertakingSettingsBlob.maxTtcForOvertakingCandidates = _maxTtcForOvertakingCandidates;
            aiOvertakingSettingsBlob.maxTtcForOvertakingTargets = _maxTtcForOvertakingTargets;
            aiOvertakingSettingsBlob.corridorTraversalDistance =
                _corridorTraversalDistance;
            aiOvertakingSettingsBlob.corridorTraversalDistanceStep =
                _corridorTraversalDistanceStep;
            aiOvertakingSettingsBlob.maxVelocityToBeConsideredSlow =
                _maxVelocityToBeConsideredSlow;
            aiOvertakingSettingsBlob.slowOpponentsMinValidCorridorDistance =
                _slowOpponentsMinValidCorridorDistance;
            aiOvertakingSettingsBlob.maxTtcToStartOvertaking = _maxTtcToStartOvertaking;
            aiOvertakingSettingsBlob.corridorAdditionalDistanceToCheck =
                _corridorAdditionalDistanceToCheck;
            aiOvertakingSettingsBlob.minSafeTtc = _minSafeTtc;
            // This is copied without checking its sign. A positive value here would let an
            // overtake finish before the overtaker is ahead, which goes against the rule stated on
            // the field.
            aiOvertakingSettingsBlob.minNoseToTailToFinishOvertaking =
                _minNoseToTailToFinishOvertaking;
            // Range(0, 1) only limits values entered in the inspector. Serialized data can still
            // bring in values outside that range, and they are copied as they are.
            aiOvertakingSettingsBlob.maxRepulsionForOvertakingRouteRange =
                _maxRepulsionForOvertakingRouteRange;
            aiOvertakingSettingsBlob.minScoreForValidOvertakingRouteRange =
                _minScoreForValidOvertakingRouteRange;
            // The target priority fields are grouped into one nested struct. The weights are
            // copied unchanged and are not normalized, so their sum is not forced to 1.
            aiOvertakingSettingsBlob.overtakingTargetPriorityScoreSettings = new OvertakingTargetPriorityScoreSettings
            {
                maxScoreForOvertakingTargetPriority = _maxScoreForOvertakingTargetPriority,
                weightDistanceScore = _weightDistanceScore,
                weightTTCScore = _weightTTCScore,
                weightLateralDeviationScore = _weightLateralDeviationScore,
                weightDeltaVelocityScore = _weightDeltaVelocityScore,
                maxDistanceScore = _maxDistanceScore,
                maxTtcScore = _maxTtcScore,
                maxLateralDeviation = _maxLateralDeviation,
                maxDeltaVelocity = _maxDeltaVelocity
            };
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // The blob is identified by the unique ID and a second argument of 0. The ID has to be
            // final before this is called, because the database keys on it.
            return BlobifiableInfo.CreateBlobifiableInfo<AiOvertakingSettingsBlob>(
                (int)_uniqueId, 0);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // TryAdd is used, so registering the same settings twice is tolerated rather than
            // treated as an error.
            BlobifiableHelpers.TryAdd<AiOvertakingSettingsBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            // TryRemove is used, so unregistering settings that are not registered is tolerated.
            BlobifiableHelpers.TryRemove<AiOvertakingSettingsBlob>(this, blobAssetDatabase);
        }

        #endregion
        #endregion

    }
}
