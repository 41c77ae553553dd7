/*
 * Result of matching a world position to the racing line: the registration found, the registered
 * point on the line, its squared distance from the queried position, and its route. NULL uses
 * float.MaxValue as the squared distance, and IsNotNull tests only that field, whatever the
 * registration holds.
 */
namespace Drasario.RacingLine.DOTS
{
    using System.Collections.Generic;
    using Unity.Mathematics;

    public readonly struct RacingLineRegistrationDataResult
    {
        public readonly RacingLineRegistrationData racingLineRegistrationData;

        public readonly float3 RegisteredPosition;
        public readonly float SquareDistanceToRegisteredPosition;

        public readonly RacingLineRouteId RacingLineRouteId;

        public readonly static RacingLineRegistrationDataResult NULL = new RacingLineRegistrationDataResult(RacingLineRegistrationData.NULL,
            new float3(0, 0, 0), float.MaxValue, RacingLineRouteId.NULL);
        
        public RacingLineRegistrationDataResult(RacingLineRegistrationData racingLineRegistrationData,
            float3 registeredPosition, float bestSquareDistance, RacingLineRouteId racingLineRouteId)
        {
            this.racingLineRegistrationData = racingLineRegistrationData;
            RegisteredPosition = registeredPosition;
            SquareDistanceToRegisteredPosition = bestSquareDistance;
            RacingLineRouteId = racingLineRouteId;
        }

        public static bool IsNotNull(RacingLineRegistrationDataResult result)
        {
            return result.SquareDistanceToRegisteredPosition != float.MaxValue;
        }

        public static bool operator ==(RacingLineRegistrationDataResult result1, RacingLineRegistrationDataResult result2)
        {
            // Equality looks only at the registration, with its 0.0001 ratio tolerance. Position,
            // squared distance and route are ignored, so two results on different routes with
            // equal registrations compare equal.
            return result1.racingLineRegistrationData == result2.racingLineRegistrationData;
        }

        public static bool operator !=(RacingLineRegistrationDataResult result1, RacingLineRegistrationDataResult result2)
        {
            return result1.racingLineRegistrationData != result2.racingLineRegistrationData;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RacingLineRegistrationDataResult))
                return false;

            var result = (RacingLineRegistrationDataResult)obj;
            return racingLineRegistrationData == result.racingLineRegistrationData;
        }

        public override int GetHashCode()
        {
            // Hashes through RacingLineRegistrationData's own GetHashCode, which uses the exact
            // ratio rather than the tolerance.
            return -881385435 + EqualityComparer<RacingLineRegistrationData>.Default.GetHashCode(racingLineRegistrationData);
        }
    }
}
