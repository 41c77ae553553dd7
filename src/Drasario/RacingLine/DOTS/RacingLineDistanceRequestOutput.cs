/*
 * Result of a forward racing-line distance request: the registration reached, the distance walked
 * and a success flag. NULL marks "nothing computed" by a float.MaxValue distance.
 */
namespace Drasario.RacingLine.DOTS
{
    public readonly struct RacingLineDistanceRequestOutput
    {
        public readonly RacingLineRegistrationData racingLineRegistrationData;
        public readonly float distance;
        public readonly bool isSuccess;

        public RacingLineDistanceRequestOutput(RacingLineRegistrationData racingLineRegistrationData, float distance, bool isSuccess)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            this.distance = distance;
            this.isSuccess = isSuccess;
        }

        public bool HasFoundClosestGate()
        {
            // Tests only the distance sentinel. A walk that ends without a match returns a finite
            // distance with isSuccess false, and that result still counts as found here.
            return this.distance != float.MaxValue;
        }

        public static readonly RacingLineDistanceRequestOutput NULL = new RacingLineDistanceRequestOutput(RacingLineRegistrationData.NULL, float.MaxValue, false);
    }
}
