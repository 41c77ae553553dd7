/*
 * Opponent avoidance state as one component. It holds flags for whether the opponent is in front,
 * on the side, on the same lane, overlapping bounds or ahead, plus longitudinal velocity,
 * nose-to-tail and path-relative distance and deviation, time to collision, a follow speed with
 * its eligibility flag, and a vehicle half width.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AiOpponentAvoidanceData : IComponentData, IQueryTypeParameter
    {
        //Collision state
        public bool isOpponentInFront;
        public bool isOpponentOnSide;
        public bool isOpponentOnSameLane;
        public bool isOpponentBoundOverlaping;
        public bool isOpponentAhead;
        public float longitudinalVelocity;

        public float noseToTail;
        public float pathRelativeDistance;
        public float pathRelativeLateralDeviation;
        public float clr;
        public float timeToCollision;

        public float followSpeed;
        public float vehicleHalfWidth;

        public bool isEligibleForFollowSpeed;
    }
}
