/*
 * Path nodes kept in a per-entity dynamic buffer. Geometry and limits are fixed at construction.
 * The distance fields start at zero and are filled in afterwards, with
 * ComputeDistanceToPreviousNode giving the gap from the preceding node.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// Stores data for a path node, including its position, direction vectors,
    /// racing and track limits, and distances along the path.
    [InternalBufferCapacity(PathComponentsConstants.PATH_START_CAPACITY)]
    public struct PathNode : IBufferElementData
    {
        public readonly PathNodeId id;
        public readonly float3 position;
        public readonly float3 rightDirection;
        public readonly float3 normal;
        public readonly float3 up;
        public readonly float2 racingLimit;
        public readonly float2 trackLimit;
        /// <summary>
        /// Writable, unlike the geometry fields above, so later passes can set distances along the
        /// path.
        /// </summary>
        public float normalizedDistance;
        public float distanceToPathRoot;
        public float distanceToPreviousNode;
        public byte nodeFlags;

        /// <summary>
        /// Every node built through this shorthand gets PathNodeId.FIRST_ID; distinct ids need the
        /// full constructor.
        /// </summary>
        public PathNode(float3 position, float3 rightDirection, float3 normal, float3 up, float2 racingLimit,
            float2 trackLimit, float normalizedDistance, byte nodeFlags) : this(PathNodeId.FIRST_ID, position,
            rightDirection, normal, up, racingLimit, trackLimit, normalizedDistance, nodeFlags)
        {
        }

        public PathNode(PathNodeId id, float3 position, float3 rightDirection, float3 normal, float3 up,
            float2 racingLimit, float2 trackLimit, float normalizedDistance, byte nodeFlags)
        {
            this.id = id;
            this.position = position;
            this.rightDirection = rightDirection;
            this.normal = normal;
            this.up = up;
            this.racingLimit = racingLimit;
            this.trackLimit = trackLimit;
            this.normalizedDistance = normalizedDistance;
            this.nodeFlags = nodeFlags;
            distanceToPreviousNode = 0.0f;
            distanceToPathRoot = 0.0f;
        }

        public void ComputeDistanceToPreviousNode(float3 previousNodePosition)
        {
            // Straight-line Euclidean distance: for example, from (0,0,0) to (3,4,0) it gives 5.
            // distanceToPathRoot is left untouched here.
            distanceToPreviousNode = math.distance(previousNodePosition, position);
        }
    }
}
