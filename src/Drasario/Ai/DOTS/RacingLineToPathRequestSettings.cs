/*
 * Holds the parameters for turning a racing line into a path of nodes and for keeping an AI
 * registered on that path, and bakes them into one RacingLineToPathParametersBlob. BuildBlob
 * groups the flat serialized fields into two structs. RacingLinePathRequestParameters also nests
 * the curvature-radius to distance-modifier ranges, and PathRegistrationUpdateParameters takes the
 * rest. The blob is added to and removed from a BlobAssetDatabase by handing this instance and the
 * blob type to BlobifiableHelpers. ToString gives the editor name followed by the ID.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    public class RacingLineToPathRequestSettings : IAISettings, IBlobAssetDatabaseRegistrar, IBlobifiable, IBlobifiableWithInfo<RacingLineToPathParametersBlob>
    {
        [Tooltip("ID of the HeatmapInfluencerSettings")]
        [DtdSerializeField]
        [SerializeField]
        private int _uniqueId = 300;

        [Tooltip("Name of the settings, used for editor only")]
        [DtdSerializeField]
        [SerializeField]
        private string _name = "Racing Line To Path Settings";

        [Tooltip("The maximum number of nodes of the path.")]
        [DtdSerializeField]
        [SerializeField]
        private int _maxNodesCount = 30;

        [Tooltip("Minimum distance between two nodes of the path.")]
        [DtdSerializeField]
        [SerializeField]
        private float _minDistanceBetweenNodes = 2f;

        [Tooltip("Maximum distance between two nodes of the path.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxDistanceBetweenNodes = 25f;

        [Tooltip("The distance between nodes for the nodes behind the AI's position at start.")]
        [DtdSerializeField]
        [SerializeField]
        private float _pathStartDistanceOffset = -10f;

        [Tooltip("The number of path nodes required behind the AI's vehicle.")]
        [DtdSerializeField]
        [SerializeField]
        [Range(2, 10)]
        private int _nodeCountBehind = 2;

        [Tooltip("Maximum distance of the path.")]
        [DtdSerializeField]
        [SerializeField]
        private float _pathMaxDistance = 1000f;

        [Tooltip("The min curvature radius for the distance modifier lerp.")]
        [DtdSerializeField]
        [SerializeField]
        private float _curvatureRadiusRangeMin = 10f;

        [Tooltip("Maximum curvature radius for the distance modifier lerp.")]
        [DtdSerializeField]
        [SerializeField]
        private float _curvatureRadiusRangeMax = 200f;

        [Tooltip("Minimum distance modifier from the curvature radius range.")]
        [DtdSerializeField]
        [SerializeField]
        private float _distanceModifierRangeMin = 0.35f;

        [Tooltip("Maximum distance modifier from the curvature radius range.")]
        [DtdSerializeField]
        [SerializeField]
        private float _distanceModifierRangeMax = 0.6f;

        [Tooltip("Maximum distance between nodes in curves.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxDistanceBetweenNodesInCurves = 6f;

        [Tooltip("Can check up to current node index - maxBackwardNodesIndexOffset to find the current node.")]
        [DtdSerializeField]
        [SerializeField]
        private int _maxBackwardNodesIndexOffset = 2;

        [Tooltip("Can check up to current node index + maxForwardNodesIndexOffset to find the current node.")]
        [DtdSerializeField]
        [SerializeField]
        private int _maxForwardNodesIndexOffset = 5;

        [Tooltip("The max square distance for the nodes to be eligible for the registration.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxEligibleDistance = 1000f;

        [Tooltip("The max lateral distance for the nodes to be eligible for the registration.")]
        [DtdSerializeField]
        [SerializeField]
        private float _maxLateralDistance = 1000f;

        public int UniqueId => _uniqueId;

        public override String ToString()
        {
            // With the defaults this returns "Racing Line To Path Settings[300]".
            return $"{_name}[{_uniqueId.ToString()}]";
        }

        public void BuildBlob(ref BlobBuilder blobBuilder)
        {
            ref var racingLineToPathParametersBlob = ref blobBuilder.ConstructRoot<RacingLineToPathParametersBlob>();

            // The arguments are positional and several are plain floats, so swapping two of them
            // still compiles; their order must follow the RacingLinePathRequestParameters
            // constructor.
            racingLineToPathParametersBlob.racingLinePathRequestParamaters = new RacingLinePathRequestParameters(
                _maxNodesCount,
                _minDistanceBetweenNodes,
                _maxDistanceBetweenNodes,
                _pathStartDistanceOffset,
                _nodeCountBehind,
                _pathMaxDistance,
                new CurvatureRadiusPathNodeDistanceModifiers(
                    new float2(_curvatureRadiusRangeMin, _curvatureRadiusRangeMax),
                    new float2(_distanceModifierRangeMin, _distanceModifierRangeMax)
                ),
                _maxDistanceBetweenNodesInCurves);

            // The two index offsets are ints and the two distances are floats, so a swap within
            // either pair compiles without notice.
            racingLineToPathParametersBlob.pathRegistrationUpdateParameters = new PathRegistrationUpdateParameters(
                _maxBackwardNodesIndexOffset,
                _maxForwardNodesIndexOffset,
                _maxEligibleDistance,
                _maxLateralDistance);
        }

        public BlobifiableInfo GetBlobifiableInfo()
        {
            // Keys the blob by its type and _uniqueId, which defaults to 300.
            return BlobifiableInfo.CreateBlobifiableInfo<RacingLineToPathParametersBlob>(_uniqueId);
        }

        public void RegisterToDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryAdd<RacingLineToPathParametersBlob>(this, blobAssetDatabase);
        }

        public void UnregisterFromDatabase(BlobAssetDatabase blobAssetDatabase)
        {
            BlobifiableHelpers.TryRemove<RacingLineToPathParametersBlob>(this, blobAssetDatabase);
        }
    }
}
