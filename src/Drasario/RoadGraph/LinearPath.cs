/*
 * Measures each arc of a Path with its own ArcLengths table and sums them into the path length. It
 * then maps a distance along the whole path to an arc and a t on that arc. Each table is measured
 * along the bezier's own direction, so for an arc the path traverses reversed, the local distance
 * is mirrored before the lookup.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class LinearPath<TNode, TArc> where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
    {
        private Path<TNode, TArc> _path;
        private ArcLengths[] _arcLengths;
        private float _length;

        public ArcLengths[] ArcLengths { get { return _arcLengths; } }
        public float Length { get { return _length; } }

        public LinearPath(Path<TNode, TArc> path, int resolution = 100)
        {
            _path = path;
            _length = 0;

            _arcLengths = new ArcLengths[path.Arcs.Count];

            for (int i = 0; i < _arcLengths.Length; i++)
            {
                var arcLength = new ArcLengths(path.Arcs[i].GetBezier(), resolution);

                _length += arcLength.Length;
                _arcLengths[i] = arcLength;
            }
        }

        public float GetLinearTime(float distance, out int arcIndex)
        {
            float previousArcLength = 0;

            for (int i = 0; i < _arcLengths.Length; i++)
            {
                float currentArcLength = _arcLengths[i].Length;
                float arcDistance = distance - previousArcLength;

                // Example: arcs of length 10 and 5 with distance 12 give arc 1 with local distance
                // 2, or 5 - 2 = 3 if that arc is reversed.
                if (arcDistance >= 0 && arcDistance < currentArcLength)
                {
                    if (_path.IsReversed(i))
                    {
                        arcDistance = currentArcLength - arcDistance;
                    }

                    arcIndex = i;
                    return _arcLengths[i].GetLinearTime(arcDistance);
                }

                previousArcLength += currentArcLength;
            }

            // A distance at or beyond the total length ends on the last arc, at t 0 when that arc
            // is reversed and at t 1 otherwise.
            arcIndex = _arcLengths.Length - 1;

            if(_path.IsReversed(arcIndex))
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        // Path specific LinearT, not spline.
        public float GetLinearTime(float distance)
        {
            // Adding the arc index gives a path-wide value whose integer part selects the arc; for
            // example, t 0.4 on arc 1 gives 1.4.
            int arcIndex;
            float linearTime = GetLinearTime(distance, out arcIndex);

            return linearTime + arcIndex;
        }
    }
}
