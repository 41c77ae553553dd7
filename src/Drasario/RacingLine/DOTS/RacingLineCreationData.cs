/*
 * Immutable bundle of the values needed to set up racing-line tracking for one racer: world
 * position, container id, lap count, current registration on the line, crossed, normalized and
 * ranking distances, lap index, wrong-way flags and lateral deviation. Fields are set only through
 * a constructor, so changing any value means building a new instance.
 */
namespace Drasario.RacingLine.DOTS
{
    using Unity.Mathematics;

    public readonly struct RacingLineCreationData
    {
        public readonly float3 position;
        public readonly int racingLineContainerId;
        public readonly int raceLapCount;
        public readonly int currentRoute;

        public readonly RacingLineRegistrationData racingLineRegistrationData;
        public readonly float crossedDistance;
        public readonly float normalizedDistance;
        public readonly float rankingNormalizedDistance;
        public readonly short lapIndex;
        public readonly bool isOnWrongWay;
        public readonly bool wasPreviouslyOnWrongWay;
        public readonly float lateralDeviation;

        public RacingLineCreationData(
            float3 position,
            int racingLineContainerId,
            int raceLapCount,
            RacingLineRegistrationData racingLineRegistrationData,
            float crossedDistance,
            float normalizedDistance,
            float rankingNormalizedDistance,
            short lapIndex,
            bool isOnWrongWay,
            bool wasPreviouslyOnWrongWay,
            float lateralDeviation)
        {
            this.position = position;
            this.racingLineContainerId = racingLineContainerId;
            this.raceLapCount = raceLapCount;
            // currentRoute has no constructor parameter, so every instance built by either
            // constructor has currentRoute 0.
            this.currentRoute = 0;

            this.racingLineRegistrationData = racingLineRegistrationData;
            this.crossedDistance = crossedDistance;
            this.normalizedDistance = normalizedDistance;
            this.rankingNormalizedDistance = rankingNormalizedDistance;
            this.lapIndex = lapIndex;
            this.isOnWrongWay = isOnWrongWay;
            this.wasPreviouslyOnWrongWay = wasPreviouslyOnWrongWay;
            this.lateralDeviation = lateralDeviation;
        }

        /// <summary>
        /// Starting value when only the lap count is known. Every other field is zero or false, and
        /// the registration is the default struct, not RacingLineRegistrationData.NULL.
        /// </summary>
        internal RacingLineCreationData(int raceLapCount)
            : this(new float3(), 0, raceLapCount, new RacingLineRegistrationData(), 0, 0, 0, 0, false, false, 0)
        { }
    }
}
