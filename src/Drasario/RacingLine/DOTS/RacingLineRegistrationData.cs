/*
 * Marks a point on the racing line as a gate link id plus a longitudinal ratio along that link;
 * the distance walks treat 0 as the link start and 1 as its end. Ordering compares link ids first
 * and ratios second, and treats ratios within 0.0001 as equal, so <= and >= also accept near-equal
 * ratios. NULL is marked by a float.MaxValue ratio, and FIRST is ratio 0 on the first link.
 */
namespace Drasario.RacingLine.DOTS
{
    using System.Collections.Generic;
    using Unity.Burst;
    using Unity.Mathematics;

    public readonly struct RacingLineRegistrationData
    {
        public readonly RacingLineGateLinkId linkId;
        public readonly float longitudinalRegistration;

        /// <summary>
        /// Tolerance shared by == and the ordering operators. Two ratios on the same link closer
        /// than this compare equal, and neither is greater nor less.
        /// </summary>
        private static readonly float REGISTRATION_PRECISION = 0.0001f;

        public static readonly RacingLineRegistrationData NULL =
            new RacingLineRegistrationData(RacingLineGateLinkId.NULL, float.MaxValue);
        
        public static readonly RacingLineRegistrationData FIRST =
            new RacingLineRegistrationData(RacingLineGateLinkId.FIRST, 0);

        internal RacingLineRegistrationData(RacingLineGateLinkId linkId, float longitudinalRegistration)
        {
            this.linkId = linkId;
            this.longitudinalRegistration = longitudinalRegistration;
        }

        public override string ToString()
        {
            return $"link:{linkId.value} ({longitudinalRegistration})";
        }

        public static bool operator ==(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            // Example: link 4 at 0.50005 against link 4 at 0.5 differ by 0.00005, so == is true
            // while Equals is false.
            return data1.linkId == data2.linkId
                && math.abs(data1.longitudinalRegistration - data2.longitudinalRegistration) < REGISTRATION_PRECISION;
        }

        public static bool operator !=(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            return !(data1 == data2);
        }

        public static bool operator >(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            // A higher link id wins whatever the ratios: link 5 at 0.0 is greater than link 4 at
            // 0.99.
            return data1.linkId > data2.linkId || (data1.linkId == data2.linkId && data1.longitudinalRegistration - data2.longitudinalRegistration > REGISTRATION_PRECISION);
        }

        public static bool operator <(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            return data1.linkId < data2.linkId || (data1.linkId == data2.linkId && data1.longitudinalRegistration - data2.longitudinalRegistration < -REGISTRATION_PRECISION);
        }

        public static bool operator <=(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            return data1 < data2 || data1 == data2;
        }

        public static bool operator >=(RacingLineRegistrationData data1, RacingLineRegistrationData data2)
        {
            return data1 > data2 || data1 == data2;
        }

        // Shifts this registration so that the given link and ratio become the new track origin
        // It also requires the total amount of links defining the track (eg. gateLinks.Length)
        public RacingLineRegistrationData ShiftByNodeAndRatio(ushort linkId, float ratio, int linkCount)
        {
            // Example: linkCount 10, this link 2, origin 5 gives -3, which becomes 10 - 3 = 7.
            var newShiftedPairIndex = this.linkId.value - linkId;
            // The ushort cast needs the wrapped index to fall in 0 to linkCount − 1. That holds
            // when both link ids are below linkCount.
            var convertedNewShiftedPairIndex = (ushort)(newShiftedPairIndex >= 0
                                        ? newShiftedPairIndex
                                        : linkCount + newShiftedPairIndex);

            var newShiftedRatio = longitudinalRegistration - ratio;

            // A negative ratio borrows one link. Example: index 7 with ratio 0.3 − 0.6 = −0.3
            // becomes index 6 with ratio 0.7. A borrow from index 0 wraps to linkCount − 1.
            if (newShiftedRatio < 0f)
            {
                newShiftedPairIndex = convertedNewShiftedPairIndex - 1;
                convertedNewShiftedPairIndex =
                    (ushort)(newShiftedPairIndex >= 0 ? newShiftedPairIndex : linkCount + newShiftedPairIndex);
                newShiftedRatio += 1f;
            }

            return new RacingLineRegistrationData(new RacingLineGateLinkId(convertedNewShiftedPairIndex), newShiftedRatio);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is RacingLineRegistrationData))
                return false;

            var data = (RacingLineRegistrationData)obj;
            // Unlike ==, compares ratios exactly, which matches GetHashCode hashing the exact
            // float.
            return linkId == data.linkId &&
                   longitudinalRegistration == data.longitudinalRegistration;
        }

        public override int GetHashCode()
        {
            var hashCode = -1769761192;
            hashCode = hashCode * -1521134295 + EqualityComparer<RacingLineGateLinkId>.Default.GetHashCode(linkId);
            hashCode = hashCode * -1521134295 + longitudinalRegistration.GetHashCode();
            return hashCode;
        }
    }
}
