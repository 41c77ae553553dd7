/*
 * Holds read-only settings for deciding whether a position may be linked to gates, checked once in
 * the constructor. Several fields are marked Obsolete but are still filled in. NULL gives a shared
 * default with eligibility switched off and distances left unbounded.
 */
using System;

namespace Drasario.RacingLine.DOTS
{
    public readonly struct GateLinkEligibilityParameters
    {
        [Obsolete] public readonly bool UseEligibilityParameters;
        [Obsolete] public readonly float EligiblePositionMaxSquareDistance;
        [Obsolete] public readonly float MaxLateralDistanceToLink;
        public readonly float LinkBoundsMultiplierFactor;

        [Obsolete] public readonly bool ShouldBeBetweenGates;
        [Obsolete] public readonly bool ShouldBeInLinkWidth;

        public readonly bool ShouldBeAboveGates;
        public readonly float MaxHeightDistanceToLink;
        public readonly float BottomOffset;

        public GateLinkEligibilityParameters(
            bool useEligibilityParameters, float eligiblePositionMaxDistance, float maxLateralDistanceToLink,
            bool shouldBeBetweenGates, bool shouldBeInLinkWidth, 
            bool shouldBeAboveGates = false, float linkBoundsMultiplierFactor = 1f, float maxHeight = 100f, float bottomOffset = 0f)
        {
            // Only negative values are rejected, so a distance of zero passes.
            if (eligiblePositionMaxDistance < 0)
            {
                throw new ArgumentOutOfRangeException("eligibleGateMaxDistance must be positive");
            }

            if (maxLateralDistanceToLink < 0)
            {
                throw new ArgumentOutOfRangeException("eligibleGateMaxWidth must be positive");
            }

            UseEligibilityParameters = useEligibilityParameters;
            // The distance is stored squared so that callers can compare against squared distances
            // without a square root. For example, 5 becomes 25. float.MaxValue is kept as it is,
            // because squaring it would overflow to infinity.
            EligiblePositionMaxSquareDistance = eligiblePositionMaxDistance != float.MaxValue ? eligiblePositionMaxDistance * eligiblePositionMaxDistance : float.MaxValue;
            MaxLateralDistanceToLink = maxLateralDistanceToLink;
            ShouldBeBetweenGates = shouldBeBetweenGates;
            ShouldBeInLinkWidth = shouldBeInLinkWidth;
            ShouldBeAboveGates = shouldBeAboveGates;
            LinkBoundsMultiplierFactor = linkBoundsMultiplierFactor;
            MaxHeightDistanceToLink = maxHeight;
            BottomOffset = bottomOffset;
        }

        /// <summary>
        /// This default has eligibility off, both distances float.MaxValue (the squared distance
        /// also stays float.MaxValue), ShouldBeBetweenGates true, a multiplier of 1, a maximum
        /// height of float.MaxValue and a bottom offset of 0.
        /// </summary>
        public static readonly GateLinkEligibilityParameters NULL =
            new GateLinkEligibilityParameters(false, float.MaxValue, float.MaxValue, true, false, false, 1f, float.MaxValue);
    }
}
