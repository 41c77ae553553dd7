/*
 * Repulsion map tuning: time-to-collision and distance windows, ratio modifiers for front and
 * non-front opponents, side repulsion, and the horizon and step used to extrapolate opponents.
 */
namespace Drasario.Ai.DOTS
{
    public struct AiRepulsionMapSettings
    {
        public float minTtcForRepulsion;
        public float maxTtcForRepulsion;

        public float ttcFrontRepulsionRatioModifier;
        public float ttcNotInFrontRepulsionRatioModifier;

        public float minDistanceForRepulsion;
        public float maxDistanceForRepulsion;
        public float sideOpponentRepulsion;

        public float opponentMaxExtrapolationTime;
        public float opponentExtrapolationTimeStep;
    }
}
