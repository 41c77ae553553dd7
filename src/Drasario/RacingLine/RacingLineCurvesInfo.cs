/*
 * Marks racing line items as turn or braking items, using curves annotated in the editor as
 * transforms. Each CurveData holds a start, an end and braking point transforms. AddCurvesData
 * resolves each of them to the closest RacingLineItem, then sets IsInTurn on the items from start
 * to end and IsBrakingPoint on braking items inside that span. Curves are handled in array order,
 * and each curve's adjustment reads the IsInTurn flags set by the curves before it, so the array
 * order matters.
 */
using UnityEngine;

namespace Drasario.RacingLine
{
    /// <summary>
    /// Read CurvesInfo created in game using the editrain/racing line tool and used for the AI
    /// This data is manually annotated in the editor and should usually not be modified by code
    /// </summary>
    public class RacingLineCurvesInfo : MonoBehaviour
    {
        [System.Serializable]
        public class CurveData
        {
            [SerializeField]
            private Transform _curveStart = null;
            [SerializeField]
            private Transform _curveEnd = null;
            [SerializeField]
            private Transform[] _brakingPoints = null;

            public Transform CurveStart { get => _curveStart; }
            public Transform CurveEnd { get => _curveEnd; }
            public Transform[] BrakingPoints { get => _brakingPoints; }
            
            public CurveData(Transform curveStart, Transform curveEnd, Transform[] brakingPoints)
            {
                _curveStart = curveStart;
                _curveEnd = curveEnd;
                _brakingPoints = brakingPoints;
            }

            /// <summary>
            /// Destroys each referenced GameObject at once and clears the reference, so a second
            /// call does nothing. A null braking point array counts as zero points.
            /// </summary>
            public void Delete()
            {
                if (_curveStart != null)
                {
                    GameObject.DestroyImmediate(_curveStart.gameObject);
                    _curveStart = null;
                }
                if (_curveEnd != null)
                {
                    GameObject.DestroyImmediate(_curveEnd.gameObject);
                    _curveEnd = null;
                }

                int brakingPointCount = _brakingPoints == null ? 0 : _brakingPoints.Length;
                for (int i = 0; i < brakingPointCount; i++)
                {
                    if (_brakingPoints[i] != null)
                    {
                        GameObject.DestroyImmediate(_brakingPoints[i].gameObject);
                        _brakingPoints[i] = null;
                    }
                }
                _brakingPoints = null;
            }
        }

        [SerializeField]
        private CurveData[] _curvesData = null;
        public CurveData[] CurvesData { get => _curvesData; set => _curvesData = value; }

        [SerializeField]
        private CurveData[] _reversedCurvesData = null;
        public CurveData[] ReversedCurvesData { get => _reversedCurvesData; set => _reversedCurvesData = value; }

        public void AddCurvesData(RacingLine racingLine)
        {
            AddCurvesData(racingLine, _curvesData);
        }

        public void AddReversedCurvesData(RacingLine racingLine)
        {
            AddCurvesData(racingLine, _reversedCurvesData);
        }

        /// <summary>
        /// Flags are set here but never reset first, apart from the one item cleared below, so
        /// marks from earlier calls stay on the items. The array, each transform it refers to and,
        /// when the adjustment below runs, the first braking point must be non-null.
        /// </summary>
        public void AddCurvesData(RacingLine racingLine, CurveData[] curvesData)
        {
            for (int curveIndex = 0; curveIndex < curvesData.Length; curveIndex++)
            {
                CurveData curveData = curvesData[curveIndex];

                RacingLineItem curveStart;
                RacingLineItem curveEnd;
                // If either lookup fails, the curve is skipped before any item is changed.
                if ((!racingLine.TryGetClosestItem(curveData.CurveStart.position, out curveStart, 20.0f) ||
                    (!racingLine.TryGetClosestItem(curveData.CurveEnd.position, out curveEnd, 20.0f))))
                {
                    Debug.LogError("Racing items not found for the curve : " + curveIndex);
                    continue;
                }

                // Checks that the end can be reached from the start through NextItem within 100
                // steps. An end 100 items after the start stops the loop with current equal to the
                // end, so the curve passes. An end 101 items after the start stops the loop at
                // item 100, so the curve is rejected.
                int preventInfinite = 100;
                RacingLineItem current = curveStart;
                int count = 0;
                for (; (current != null) && (current != curveEnd) && (count < preventInfinite); current = current.NextItem, count++) ;
                if (current != curveEnd)
                {
                    Debug.LogError("The curve end is not after the curve start for the curve : " + curveIndex);
                    continue;
                }

                // Despite its name, nextCurveStart is the item right after the start, and it
                // becomes the new start if the start is moved.
                RacingLineItem previousCurveEnd = curveStart.PreviousItem;
                RacingLineItem nextCurveStart = curveStart.NextItem;
                // When the item before this curve is already in a turn, two curves would touch. If
                // the curve has more than one item and the first braking point is not the item
                // after the start, the start moves one item forward; otherwise the previous curve
                // loses its last item.
                if ((previousCurveEnd != null) && (previousCurveEnd.IsInTurn))
                {
                    RacingLineItem brakingPointItem;
                    // Only the first braking point decides the adjustment. If it can't be found,
                    // the whole curve is skipped and nothing is marked.
                    if (!racingLine.TryGetClosestItem(curveData.BrakingPoints[0].position, out brakingPointItem, 20.0f))
                    {
                        Debug.LogError("Could not find the item for the brakingpoint: 0 in curve " + curveIndex);
                        continue;
                    }
                    else
                    {
                        if ((brakingPointItem != nextCurveStart) && (curveStart != curveEnd))
                        {
                            // A curve of a single item keeps its start, so the start never moves
                            // past the end.
                            curveStart = nextCurveStart;
                            Debug.Log("Curve start moved : " + curveIndex);
                        }
                        else
                        {
                            previousCurveEnd.IsInTurn = false;
                            Debug.Log("Previous curve end moved : " + curveIndex);
                        }
                    }
                }

                // The reachability check above ensures this walk ends. A start moved one item
                // forward is still on the path, because it only moves when the start differs from
                // the end.
                current = curveStart;
                while (current != curveEnd)
                {
                    current.IsInTurn = true;
                    current = current.NextItem;
                }
                curveEnd.IsInTurn = true;

                // Braking points are checked against the start as it may have been moved above. So
                // once the start has moved, a braking point on the old start item is rejected.
                for (int brakingPointIndex = 0; brakingPointIndex < curveData.BrakingPoints.Length; ++brakingPointIndex)
                {
                    RacingLineItem brakingPointItem;
                    if (!racingLine.TryGetClosestItem(curveData.BrakingPoints[brakingPointIndex].position, out brakingPointItem, 20.0f))
                    {
                        Debug.LogError("Could not find the item for the brakingpoint: " + brakingPointIndex + " in curve " + curveIndex);
                        continue;
                    }
                    current = curveStart;
                    while ((current != curveEnd) && (current != brakingPointItem))
                    {
                        current = current.NextItem;
                    }
                    // The walk stops at the end, so a braking point outside the curve leaves
                    // current on the end and is logged. A braking point on the end item itself is
                    // accepted. Each failing point is skipped alone, and the others are still
                    // marked.
                    if (current != brakingPointItem)
                    {
                        Debug.LogError("The braking point is not is not curve interval : " + brakingPointIndex + " in curve " + curveIndex);
                        continue;
                    }

                    brakingPointItem.IsBrakingPoint = true;
                }
            }
        }
    }
}
