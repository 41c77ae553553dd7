/*
 * Describes a position along a node sequence as a node id plus a fractional ratio toward the next
 * node, with a variant that also carries a crossing counter. Positions order first by node id and
 * then by ratio. A NULL sentinel whose ratio is float.MaxValue marks an unset position, and the
 * ordering operators refuse to compare it. ShiftByNodeAndRatio moves a position backward by whole
 * nodes and a fraction, wrapping below node 0 to the end of the sequence. Both structs are
 * immutable and compare by value, using exact float equality on the ratio.
 */
using System;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    ///     To store information about path registration (= circuit position over racing line), it is composed of
    ///     - the associated <see cref="pathNodeId" />
    ///     - the ratio relative to this same node to the next one: [0;1) => percent from this node to the next one.
    /// </summary>
    public readonly struct PathRegistrationData
    {
        #region Static Members

        /// <summary>
        /// A ratio of float.MaxValue can't occur as a real fraction, which lets this value act as a
        /// sentinel; it equals any registration with node 0 and exactly that ratio.
        /// </summary>
        public static readonly PathRegistrationData NULL = new PathRegistrationData(PathNodeId.FIRST_ID, float.MaxValue);
        public static readonly PathRegistrationData FIRST = new PathRegistrationData(PathNodeId.FIRST_ID, 0.0f);

        #endregion

        #region Static Operators

        public static bool operator ==(PathRegistrationData firstRegistration,
                                       PathRegistrationData secondRegistration)
        {
            // Ratios are compared with exact float equality, so values produced by different
            // arithmetic may differ in the last bit and compare unequal.
            return firstRegistration.pathNodeId == secondRegistration.pathNodeId &&
                   firstRegistration.ratioToNextNode == secondRegistration.ratioToNextNode;
        }

        public static bool operator !=(PathRegistrationData firstRegistration,
                                       PathRegistrationData secondRegistration)
        {
            return !(firstRegistration == secondRegistration);
        }

        public static bool operator >(PathRegistrationData firstRegistration, PathRegistrationData secondRegistration)
        {
            // Throws ArgumentException when either side equals NULL. The <= and >= operators
            // evaluate the strict comparison first, so they throw for NULL as well.
            if ( firstRegistration == NULL || secondRegistration == NULL )
            {
                throw new ArgumentException("Path registration cannot be compared if one or more are equals to NULL.");
            }

            // The comparison is lexicographic: the higher node wins, and on the same node the
            // larger ratio wins, so 5:0.900 is below 6:0.100. Wrap-around is not considered, so
            // node 0 after a lap still ranks below node 65535.
            return firstRegistration.pathNodeId > secondRegistration.pathNodeId ||
                   (firstRegistration.pathNodeId == secondRegistration.pathNodeId &&
                    firstRegistration.ratioToNextNode > secondRegistration.ratioToNextNode);
        }

        public static bool operator <(PathRegistrationData firstRegistration, PathRegistrationData secondRegistration)
        {
            if ( firstRegistration == NULL || secondRegistration == NULL )
            {
                throw new ArgumentException("Path registration cannot be compared if one or more are equals to NULL.");
            }

            return firstRegistration.pathNodeId < secondRegistration.pathNodeId ||
                   (firstRegistration.pathNodeId == secondRegistration.pathNodeId &&
                    firstRegistration.ratioToNextNode < secondRegistration.ratioToNextNode);
        }

        public static bool operator <=(PathRegistrationData firstRegistration,
                                       PathRegistrationData secondRegistration)
        {
            return firstRegistration < secondRegistration || firstRegistration == secondRegistration;
        }

        public static bool operator >=(PathRegistrationData firstRegistration,
                                       PathRegistrationData secondRegistration)
        {
            return firstRegistration > secondRegistration || firstRegistration == secondRegistration;
        }

        #endregion

        #region Members

        /// <summary>
        /// The range is not enforced; the constructor stores any float, including the NULL sentinel
        /// value.
        /// </summary>
        public readonly float ratioToNextNode; // [0; 1) : ratio (from 0.0 to 0.999...)
        public readonly PathNodeId pathNodeId;

        #endregion

        #region Ctor

        /// <param name="pathNodeId">as positive integer</param>
        /// <param name="ratioToNextNode">as positive float more than 0 and less than 1.0f</param>
        public PathRegistrationData(PathNodeId pathNodeId, float ratioToNextNode)
        {
            this.pathNodeId = pathNodeId;
            this.ratioToNextNode = ratioToNextNode;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Moves the position backward by nodeCount whole nodes and then by ratio. Here
        /// maxNodeCount is the highest valid id, and anything below 0 wraps to it. Example with
        /// maxNodeCount 99, position 2:0.3, nodeCount 5 and ratio 0.5: 2 - 5 = -3 wraps to 99 - 3 +
        /// 1 = 97. Then 0.3 - 0.5 = -0.2 borrows one node, moving to 96 with ratio 0.8, giving
        /// 96:0.800.
        /// </summary>
        public PathRegistrationData ShiftByNodeAndRatio(ushort nodeCount, float ratio, int maxNodeCount)
        {
            int newPathNodeIdValue = pathNodeId.value - nodeCount;
            ushort newPathNodeId = (ushort) (newPathNodeIdValue >= 0
                                                 ? newPathNodeIdValue
                                                 : maxNodeCount + newPathNodeIdValue + 1);

            float newRatioToNextNode = ratioToNextNode - ratio;
            // Only a single node is borrowed, so the new ratio ends non-negative only when ratio
            // is at most 1 plus the current ratio.
            if ( newRatioToNextNode < 0 )
            {
                // The borrow starts from the already wrapped id, so borrowing from node 0 lands on
                // maxNodeCount.
                newPathNodeIdValue = newPathNodeId - 1;
                newPathNodeId = (ushort) (newPathNodeIdValue >= 0
                                              ? newPathNodeIdValue
                                              : maxNodeCount + newPathNodeIdValue + 1);

                newRatioToNextNode++;
            }

            return new PathRegistrationData(new PathNodeId(newPathNodeId), newRatioToNextNode);
        }

        #endregion

        #region Overriden from System.Object

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if ( !(obj is PathRegistrationData) ) { return false; }

            PathRegistrationData d = (PathRegistrationData) obj;
            return this == d;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Mixes both fields in unchecked arithmetic, so the multiplications may overflow
            // silently instead of throwing.
            var hashCode = -281718293;
            unchecked
            {
                hashCode = (hashCode * -1521134295) + ratioToNextNode.GetHashCode();
                hashCode = (hashCode * -1521134295) + pathNodeId.GetHashCode();
            }

            return hashCode;
        }

        /// <summary>
        /// Formats as node:ratio with three decimals, for example 12:0.250.
        /// </summary>
        public override string ToString() { return $"{pathNodeId.value}:{ratioToNextNode:F3}"; }

        #endregion
    }

    /// <summary>
    ///     To store information about path registration (= circuit position over racing line), it is composed of
    ///     - the associated <see cref="pathRegistrationData" />
    ///     - the crossed node index: number of times the checkpoint has been crossed.
    /// </summary>
    public readonly struct IndexedPathRegistrationData
    {
        #region Static Members

        /// <summary>
        /// Its inner registration equals PathRegistrationData.NULL, with a crossing index of 0.
        /// </summary>
        public static readonly IndexedPathRegistrationData NULL =
            new IndexedPathRegistrationData(PathNodeId.FIRST_ID, 0, float.MaxValue);

        #endregion

        #region Static Operators

        public static bool operator ==(IndexedPathRegistrationData x, IndexedPathRegistrationData y)
        {
            // Equal only when both the position (compared exactly) and the crossing index match;
            // unlike PathRegistrationData, no ordering operators are defined here.
            return x.pathRegistrationData == y.pathRegistrationData && x.crossedNodeIndex == y.crossedNodeIndex;
        }

        public static bool operator !=(IndexedPathRegistrationData x, IndexedPathRegistrationData y) { return !(x == y); }

        #endregion

        #region Members

        public readonly PathRegistrationData pathRegistrationData;
        public readonly byte crossedNodeIndex; // [0; 256) : crossed checkpoint index (from 0 to 255)

        #endregion

        #region Ctor

        /// <param name="pathNodeId">as positive integer</param>
        /// <param name="crossedNodeIndex">0 to 255</param>
        /// <param name="ratioToNextNode">as positive float more than 0 and less than 1.0f</param>
        public IndexedPathRegistrationData(PathNodeId pathNodeId, byte crossedNodeIndex, float ratioToNextNode)
        {
            pathRegistrationData = new PathRegistrationData(pathNodeId, ratioToNextNode);
            this.crossedNodeIndex = crossedNodeIndex;
        }

        #endregion

        #region Overriden from System.Object

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if ( !(obj is IndexedPathRegistrationData) ) { return false; }

            IndexedPathRegistrationData d = (IndexedPathRegistrationData) obj;
            return this == d;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            var hashCode = 468483641;
            unchecked
            {
                hashCode = (hashCode * -1521134295) + pathRegistrationData.GetHashCode();
                hashCode = (hashCode * -1521134295) + crossedNodeIndex.GetHashCode();
            }

            return hashCode;
        }

        public override string ToString()
        {
            // Formats as node(index):ratio, for example 12(3):0.250.
            return $"{pathRegistrationData.pathNodeId.value}({crossedNodeIndex}):{pathRegistrationData.ratioToNextNode:F3}";
        }

        #endregion
    }
}
