/*
 * Buffer element letting one entity hold several racing line registrations at once, each pairing a
 * route id with its registration data; equality requires both fields to match.
 */
using System;
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
    [InternalBufferCapacity(INITIAL_OVERLAPPING_REGISTRATION_CAPACITY)]
    public struct RacingLineOverlappingRegistration
        : IBufferElementData,
            IEquatable<RacingLineOverlappingRegistration>
    {
        /// <summary>
        /// Up to five elements are stored inline in the entity's chunk before the buffer moves to
        /// separate memory.
        /// </summary>
        public const int INITIAL_OVERLAPPING_REGISTRATION_CAPACITY = 5;

        public RacingLineRouteId RouteId;
        public RacingLineRegistrationData RacingLineRegistrationData;

        public bool Equals(RacingLineOverlappingRegistration other)
        {
            return
                other.RouteId == RouteId &&
                other.RacingLineRegistrationData == RacingLineRegistrationData;
        }
    }
}
