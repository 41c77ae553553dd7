/*
 * Identifies a node in a looping node sequence by a 16-bit value from 0 to 65535. Equality and
 * ordering use the raw value, and the successor wraps from the last id back to the first. Ordering
 * and GetRawNodeOffset ignore that wrap, so IsPathNodeInSameIdRange tells whether two ids are
 * close enough for a raw comparison to mean anything: less than about half the ushort range apart.
 */
using System;
using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    ///     To get reference of each node of a racing line.
    ///     Must be an each orderred from first to last: [ 0, 1, 2, ..., 65534, 65535 ]
    /// </summary>
    public readonly struct PathNodeId : IEquatable<PathNodeId>
    {
        #region Constants

        /// <summary>
        /// Equals 32767, just under half of the 65536 possible ids, and serves as the closeness
        /// threshold in IsPathNodeInSameIdRange.
        /// </summary>
        public const int HALF_ID_VALUE = short.MaxValue;

        #endregion

        #region Static Members

        public static readonly PathNodeId FIRST_ID = new PathNodeId(0);
        public static readonly PathNodeId LAST_ID = new PathNodeId(ushort.MaxValue);
        public static readonly PathNodeId HALF_ID = new PathNodeId(HALF_ID_VALUE);

        #endregion

        #region Static Methods

        /// <summary>
        /// This is a plain int difference with no wrap, so going from 65530 to 5 gives -65525, not
        /// 11.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetRawNodeOffset(PathNodeId from, PathNodeId to) => to.value - from.value;

        #endregion

        #region Static Operators

        public static bool operator ==(PathNodeId x, PathNodeId y) { return x.value == y.value; }
        public static bool operator !=(PathNodeId x, PathNodeId y) { return x.value != y.value; }
        public static bool operator <(PathNodeId x, PathNodeId y) { return x.value < y.value; }
        public static bool operator >(PathNodeId x, PathNodeId y) { return x.value > y.value; }
        public static bool operator <=(PathNodeId x, PathNodeId y) { return x.value <= y.value; }
        public static bool operator >=(PathNodeId x, PathNodeId y) { return x.value >= y.value; }

        #endregion

        #region Members

        public readonly ushort value;

        #endregion

        #region Ctor

        public PathNodeId(ushort id) { value = id; }

        #endregion

        #region Methods

        /// <summary>
        /// Wraps around: the successor of 65535 is 0, and every other id simply adds one.
        /// </summary>
        public PathNodeId ComputeNextId() => this != LAST_ID ? new PathNodeId((ushort) (value + 1)) : FIRST_ID;

        /// <summary>
        /// Both ushort values are widened to int before subtracting. For example, 10 against 40000
        /// gives 39990, which is not below 32767, so the result is false.
        /// </summary>
        public bool IsPathNodeInSameIdRange(PathNodeId b) { return math.abs(value - b.value) < HALF_ID_VALUE; }

        #endregion

        #region IEquatable<PathNodeId> Methods

        public bool Equals(PathNodeId other) { return value == other.value; }

        #endregion

        #region Overriden from System.Object

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj is PathNodeId b) return value == b.value;

            return false;
        }

        public override int GetHashCode()
        {
            int hashCode = -1584136870;
            hashCode = hashCode + value.GetHashCode();
            return hashCode;
        }

        #endregion
    }
}
