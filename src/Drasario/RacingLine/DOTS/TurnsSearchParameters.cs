/*
 * Holds read-only limits for finding turns: a length range, a minimum absolute angle in degrees, a
 * maximum absolute curvature radius, a traversal distance cap and a minimum gap between turns.
 * Only the first three are required. The rest default to float.MaxValue, or to 0 for the gap.
 */
namespace Drasario.RacingLine.DOTS
{
    public readonly struct TurnsSearchParameters
    {
        public readonly float minTurnLength;
        public readonly float maxTurnLength;
        public readonly float minAbsAngleInDeg;
        public readonly float maxAbsCurvatureRadius;
        public readonly float maxTraversalDistance;
        public readonly float minDistanceBetweenTurns;

        /// <summary>
        /// maxTurnLength comes last in the parameter list although its field is declared second. No
        /// value is range-checked.
        /// </summary>
        public TurnsSearchParameters(float minTurnLength, float minAbsAngleInDeg, float maxAbsCurvatureRadius,
            float maxTraversalDistance = float.MaxValue, float minDistanceBetweenTurns = 0,
            float maxTurnLength = float.MaxValue)
        {
            this.minTurnLength = minTurnLength;
            this.maxTurnLength = maxTurnLength;
            this.minAbsAngleInDeg = minAbsAngleInDeg;
            this.maxAbsCurvatureRadius = maxAbsCurvatureRadius;
            this.maxTraversalDistance = maxTraversalDistance;
            this.minDistanceBetweenTurns = minDistanceBetweenTurns;
        }
    }
}
