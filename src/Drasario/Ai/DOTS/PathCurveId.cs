/*
 * Wraps a byte as the id of a path curve, with 0 to 254 as ordinary ids and 255 kept as NO_ID. Ids
 * step forward cyclically, convert to and from RacingLineZoneId by copying the byte, and compare
 * equal exactly when their bytes match.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.RacingLine.DOTS;

namespace Drasario.Ai.DOTS
{
    public readonly struct PathCurveId : IEquatable<PathCurveId>
    {
        public static readonly PathCurveId FIRST_ID = new PathCurveId((byte)0);
        public static readonly PathCurveId LAST_ID = new PathCurveId(254);
        public static readonly PathCurveId NO_ID = new PathCurveId(255);
        
        public readonly byte value;

        /// <summary>
        /// Plain byte difference widened to int, so it goes negative when to precedes from: from 10
        /// to 3 gives -7.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetRawNodeOffset(PathCurveId from, PathCurveId to)
        {
            // DISCLAIMER: not handling the case when from.value == LAST and to.value == 0 (from the last to the first node)
            return to.value - from.value;
        }
        
        public PathCurveId(byte id)
        {
            value = id;
        }

        /// <summary>
        /// The cast keeps only the low byte in an unchecked context, so 256 becomes 0 and 300
        /// becomes 44.
        /// </summary>
        public PathCurveId(int id)
        {
            value = (byte) id;
        }

        public PathCurveId(RacingLineZoneId id)
        {
            value = id.value;
        }

        /// <summary>
        /// After LAST_ID (254) the id goes back to FIRST_ID. NO_ID (255) also yields 0, because 256
        /// is truncated by the int constructor.
        /// </summary>
        public PathCurveId ComputeNextId()
        {
            return value != LAST_ID.value
                ? new PathCurveId(value + 1)
                : FIRST_ID;
        }

        public RacingLineZoneId ToRacingLineCurveId()
        {
            return new RacingLineZoneId(value);
        }

        #region Equality Members

        public bool Equals(PathCurveId other)
        {
            return value == other.value;
        }

        public override bool Equals(object obj)
        {
            return obj is PathCurveId other && value == other.value;
        }

        public override int GetHashCode()
        {
            return -1584136870 + value.GetHashCode();
        }

        public static bool operator ==(PathCurveId x, PathCurveId y)
        {
            return x.value == y.value;
        }

        public static bool operator !=(PathCurveId x, PathCurveId y)
        {
            return x.value != y.value;
        }

        #endregion
    }
}
