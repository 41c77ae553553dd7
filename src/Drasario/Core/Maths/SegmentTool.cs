using UnityEngine;

namespace Drasario.Core.Maths
{
    /// <summary>
    /// Intersection tests between 2D segments using perpendicular dot products.
    /// </summary>
    public class SegmentTool
    {
        public enum Seg2DIntersResult
        {
            NoIntersection,
            Intersection,
            Overlap
        }
        public struct Seg2DIntersResultStruct
        {
            public Seg2DIntersResult result;
            public Vector2 point, point2;
        }

        /// <summary>
        /// Assumes P already lies on the segment's line and only checks that it falls between the
        /// endpoints, using x unless the segment is vertical.
        /// </summary>
        public static bool IsPointInSegment(Vector2 P, Vector2 SP0, Vector2 SP1)
        {
            if (SP0.x != SP1.x)
            {
                if (SP0.x <= P.x && P.x <= SP1.x)
                {
                    return true;
                }
                else if (SP0.x >= P.x && P.x >= SP1.x)
                {
                    return true;
                }
            }
            else
            {
                if (SP0.y <= P.y && P.y <= SP1.y)
                {
                    return true;
                }
                else if (SP0.y >= P.y && P.y >= SP1.y)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns no intersection, a single point, or an overlap from point to point2, where
        /// point2 is set only for an overlap.
        /// </summary>
        public static Seg2DIntersResultStruct GetSegments2DIntersection(Vector2 S1P0, Vector2 S1P1, Vector2 S2P0, Vector2 S2P1)
        {
            Seg2DIntersResultStruct res = new Seg2DIntersResultStruct();
            float SMALL_NUM = 0.00000001f;

            Vector2 u = S1P1 - S1P0;
            Vector2 v = S2P1 - S2P0;
            Vector2 w = S1P0 - S2P0;

            // D is the 2D cross product of the two directions. When it is near zero, the segments
            // are parallel.
            float D = Perp(u, v);

            // Segments are parralels
            if (Mathf.Abs(D) < SMALL_NUM)
            {
                // Not in same line, so no collision
                if (Perp(u, w) != 0 || Perp(v, w) != 0)
                {
                    res.result = Seg2DIntersResult.NoIntersection;
                    return res;
                }

                // In same line, we check occlusion

                float du = Vector2.Dot(u, u);
                float dv = Vector2.Dot(v, v);

                // Two segments are reduced to a point, is it the same one or not ?
                if (du == 0 && dv == 0)
                {
                    if (S1P0 != S2P0)
                    {
                        res.result = Seg2DIntersResult.NoIntersection;
                        return res;
                    }

                    res.result = Seg2DIntersResult.Intersection;
                    res.point = S1P0;
                    return res;
                }

                // At least one segment is reduced to a point, is its point is in the second line ?
                if (du == 0)
                {
                    if (!IsPointInSegment(S1P0, S2P0, S2P1))
                    {
                        res.result = Seg2DIntersResult.NoIntersection;
                        return res;
                    }

                    res.result = Seg2DIntersResult.Intersection;
                    res.point = S1P0;
                    return res;
                }
                if (dv == 0)
                {
                    if (!IsPointInSegment(S2P0, S1P0, S1P1))
                    {
                        res.result = Seg2DIntersResult.NoIntersection;
                        return res;
                    }
                    res.result = Seg2DIntersResult.Intersection;
                    res.point = S2P0;
                    return res;
                }

                // At this point, we have two moving or fixed segments with inclusion
                // If the segment is perfectly vertical, we can't use the X axe so we use Y axis

                float t, t1;
                // t and t1 are the positions of segment 1's endpoints along segment 2, where 0 is
                // S2P0 and 1 is S2P1.
                Vector2 w2 = S1P1 - S2P0;

                // If the vector is vertical, we check on Y
                if (v.x != 0)
                {
                    t = w.x / v.x;
                    t1 = w2.x / v.x;
                }
                else
                {
                    t = w.y / v.y;
                    t1 = w2.y / v.y;
                }

                // Reorder
                if (t > t1)
                {
                    float tempT = t;
                    t = t1;
                    t1 = tempT;
                }

                // Note t = [0 to 1] as we want bounded segments
                if (t > 1 || t1 < 0)
                {
                    res.result = Seg2DIntersResult.NoIntersection;
                    return res;
                }

                // Else, we bound them to [0;1]
                t = t < 0 ? 0 : t;
                t1 = t1 > 1 ? 1 : t1;

                // Overlap is reduced to a single point
                if (t == t1)
                {
                    res.result = Seg2DIntersResult.Intersection;
                    res.point = S2P0 + t * v;
                    return res;
                }

                // Else, this is a true overlap, with a length > 0
                res.result = Seg2DIntersResult.Overlap;
                res.point = S2P0 + t * v;
                res.point2 = S2P0 + t1 * v;
                return res;
            }

            // Non parralels (previous if())

            float sI = Perp(v, w) / D;
            if (sI < 0 || sI > 1)
            {
                res.result = Seg2DIntersResult.NoIntersection;
                return res;
            }

            float tI = Perp(u, w) / D;
            if (tI < 0 || tI > 1)
            {
                res.result = Seg2DIntersResult.NoIntersection;
                return res;
            }

            res.result = Seg2DIntersResult.Intersection;
            res.point = S1P0 + sI * u;
            return res;
        }

        /// <summary>
        /// Positive when v lies counter-clockwise from u.
        /// </summary>
        protected static float Perp(Vector2 u, Vector2 v)
        {
            return u.x * v.y - u.y * v.x;
        }
    }
}
