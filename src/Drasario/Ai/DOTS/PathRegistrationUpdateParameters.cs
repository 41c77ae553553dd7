/*
 * Holds immutable limits: backward and forward node offsets, an eligible distance and a lateral
 * distance, with the eligible distance stored squared.
 */
namespace Drasario.Ai.DOTS
{
    public readonly struct PathRegistrationUpdateParameters
    {
        /// <summary>
        /// Both node offsets are int.MaxValue, while the two distances keep their 1000 default.
        /// </summary>
        public static readonly PathRegistrationUpdateParameters NO_RESTRICTION =
            new PathRegistrationUpdateParameters(int.MaxValue, int.MaxValue);

        public readonly int MaxBackwardNodesIndexOffset;
        public readonly int MaxForwardNodesIndexOffset;
        public readonly float MaxEligibleSquareDistance;
        public readonly float MaxLateralDistance;

        public PathRegistrationUpdateParameters(int maxBackwardNodesIndexOffset, int maxForwardNodesIndexOffset,
                                                float maxEligibleDistance = 1000.0f,
                                                float maxLateralDistance = 1000.0f)
        {
            MaxBackwardNodesIndexOffset = maxBackwardNodesIndexOffset;
            MaxForwardNodesIndexOffset = maxForwardNodesIndexOffset;
            // Squared once here, so the default of 1000 is stored as 1000000, whereas
            // MaxLateralDistance is kept as given.
            MaxEligibleSquareDistance = maxEligibleDistance * maxEligibleDistance;
            MaxLateralDistance = maxLateralDistance;
        }
    }
}
