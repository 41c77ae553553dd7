/*
 * Byte-sized id for path data points, with 0 to 254 usable and 255 kept as NO_ID. It steps forward
 * cyclically and converts to and from RacingLineDataPointId by copying the byte. All equality
 * members compare only that byte.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.RacingLine.DOTS;

namespace Drasario.Ai.DOTS
{
    public readonly struct PathDataPointId : IEquatable<PathDataPointId>
    {
        public static readonly PathDataPointId FIRST_ID = new PathDataPointId((byte)0);
        public static readonly PathDataPointId LAST_ID = new PathDataPointId(254);
        public static readonly PathDataPointId NO_ID = new PathDataPointId(255);
        
        public readonly byte value;

        /// <summary>
        /// Returns the signed byte difference: from 2 to 9 gives 7, from 9 to 2 gives -7.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetRawNodeOffset(PathDataPointId from, PathDataPointId to)
        {
            // DISCLAIMER: not handling the case when from.value == LAST and to.value == 0 (from the last to the first node)
            return to.value - from.value;
        }
        
        public PathDataPointId(byte id)
        {
            value = id;
        }

        /// <summary>
        /// Only the low byte survives the cast in an unchecked context, so 255 gives NO_ID and 257
        /// gives 1.
        /// </summary>
        public PathDataPointId(int id)
        {
            value = (byte) id;
        }

        public PathDataPointId(RacingLineDataPointId id)
        {
            value = id.value;
        }

        /// <summary>
        /// 254 wraps to 0, and 255 also lands on 0, since value + 1 = 256 truncates to 0 in the int
        /// constructor.
        /// </summary>
        public PathDataPointId ComputeNextId()
        {
            return value != LAST_ID.value
                ? new PathDataPointId(value + 1)
                : FIRST_ID;
        }

        public RacingLineDataPointId ToRacingLineBrakingPointId()
        {
            return new RacingLineDataPointId(value);
        }

        #region Equality Members

        public bool Equals(PathDataPointId other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is PathDataPointId other && value == other.value;
        }

        public override int GetHashCode()
        {
            return -1584136870 + value.GetHashCode();
        }

        public static bool operator ==(PathDataPointId x, PathDataPointId y)
        {
            return x.value == y.value;
        }

        public static bool operator !=(PathDataPointId x, PathDataPointId y)
        {
            return x.value != y.value;
        }

        #endregion
    }
}
