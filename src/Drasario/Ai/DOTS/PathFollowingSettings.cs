/*
 * Holds path-following tuning for the AI and turns it into two blob assets. One is a
 * SteeringTargetSettingsBlob with the distance interval, velocity range, lerp ratio and curvature
 * computation distance. The other is a separate AnimationCurveBlob with the curvature-radius
 * coefficient curve. RegisterToDatabase adds both to a BlobAssetDatabase: the settings blob by
 * passing this instance with its blob type, and the curve blob by the explicit pair (_uniqueId,
 * 0). UnregisterFromDatabase removes them with the same keys, so the two methods must stay in
 * step.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Ai.DOTS
{
    public class PathFollowingSettings : IAISettings, IBlobAssetDatabaseRegistrar, IBlobifiable, IBlobifiableWithInfo<SteeringTargetSettingsBlob>, IBlobifiable<AnimationCurveBlob>
    {
        [DtdSerializeField]
        [SerializeField]
        private int _uniqueId = 200;

        [Tooltip("The curves that gives a coefficient (used with the distance interval) from the curvature radius.")]
        [DtdSerializeField]
        [SerializeField]
        private AnimationCurve _targetDistanceCoefFromCurvatureRadiusCurve;

        [Tooltip("The distance interval (in meters) of the steering target from the AI.")]
        [DtdSerializeField]
        [SerializeField]
        private Vector2 _targetDistanceInterval = new Vector2(8f, 15f);

        [Tooltip("The velocity range (in m/s) used to compute the steering distance part linked to the velocity.")]
        [DtdSerializeField]
        [SerializeField]
        private Vector2 _targetDistanceVelocityRange = new Vector2(10f, 100f);

        [Tooltip("The ratio of the steering target linked to the computation of a distance from a curvature radius. For instance, if set to 0.8, 80% of the final distance lerp is computed from the curvature radius and 20% from the velocity.")]
        [DtdSerializeField]
        [SerializeField]
        [Range(0f, 1f)]
        private float _curvatureRadiusLerpRatio = 0.8f;

        [Tooltip("The distance used to compute the curvature radius (tangent and points).")]
        [DtdSerializeField]
        [SerializeField]
        private float _curvatureRadiusComputationDistance = 20f;

        public int UniqueId => _uniqueId;

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            // ConstructRoot makes the settings struct the root of this builder, so the assignments
            // below write straight into blob memory through the ref local.
            ref var steeringTargetSettingsBlob = ref blobBuilder.ConstructRoot<SteeringTargetSettingsBlob>();

            steeringTargetSettingsBlob.distanceInterval = _targetDistanceInterval;
            steeringTargetSettingsBlob.curvatureLerpRatio = _curvatureRadiusLerpRatio;
            steeringTargetSettingsBlob.velocityRange = _targetDistanceVelocityRange;
            steeringTargetSettingsBlob.curvatureRadiusComputationDistance = _curvatureRadiusComputationDistance;
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            return BlobifiableInfo.CreateBlobifiableInfo<SteeringTargetSettingsBlob>(_uniqueId);
        }

        /// <summary>
        /// Builds only the curve, with AnimationCurveBlob as root, so the curve never shares a blob
        /// with the settings built by the other overload.
        /// </summary>
        public void BuildBlob(ref BlobBuilder blobBuilder, in BlobifiableInfo blobifiableInfo)
        {
            ref var curveBlob = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();

            // The builder is passed along with the root so the conversion can allocate the curve's
            // data inside this same blob.
            CurveConversion.FillAnimationCurveBlob(_targetDistanceCoefFromCurvatureRadiusCurve, ref blobBuilder, ref curveBlob);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<SteeringTargetSettingsBlob>(this, blobAssetDatabase);
            // The curve blob is keyed explicitly by (_uniqueId, 0) rather than through this
            // instance, and UnregisterFromDatabase must pass the same pair.
            BlobifiableHelpers.TryAdd<AnimationCurveBlob>(_uniqueId, 0, this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<SteeringTargetSettingsBlob>(this, blobAssetDatabase);
            BlobifiableHelpers.TryRemove<AnimationCurveBlob>(_uniqueId, 0, blobAssetDatabase);
        }
    }
}
