using UnityEngine;

namespace Drasario.Common
{
    public static class Vector2Extensions
	{
		public static bool IsValid(this Vector2 vector)
		{
			return !float.IsNaN(vector.x) && !float.IsNaN(vector.y);
		}

		/// <summary>
		/// Gets the signed angle in degrees between the two given vectors.
		/// Use Vector2.Angle for angle magnitude.
		/// </summary>
		/// <param name="a">The starting vector</param>
		/// <param name="b">The destination vector</param>
		/// <returns>The angle</returns>
		public static float GetSignedAngle(Vector2 a, Vector2 b)
		{
			// The result is wrapped to (-180, 180]. Example: a at 170° and b at -170° gives 20,
			// not -340.
			return Mathf.DeltaAngle(Mathf.Atan2(a.y, a.x) * Mathf.Rad2Deg, Mathf.Atan2(b.y, b.x) * Mathf.Rad2Deg);
		}

		public static Vector2 GetInverse(this Vector2 vector)
		{
			// Zero components produce infinity.
			return new Vector2(1.0f / vector.x, 1.0f / vector.y);
		}

		public static Vector2 Multiply(this Vector2 vectorA, Vector2 vectorB)
		{
			return new Vector2(vectorA.x * vectorB.x, vectorA.y * vectorB.y);
		}

		public static Vector2 Divide(this Vector2 vectorA, Vector2 vectorB)
		{
			return new Vector2(vectorA.x / vectorB.x, vectorA.y / vectorB.y);
		}

		public static Vector2 Rotate(this Vector2 vector, float radian)
		{
			float sin = Mathf.Sin(radian);
			float cos = Mathf.Cos(radian);

			var tx = vector.x;
			var ty = vector.y;

			// Counter-clockwise rotation by an angle in radians, not degrees.
			vector.x = (cos * tx) - (sin * ty);
			vector.y = (sin * tx) + (cos * ty);

			return vector;
		}

		public static Vector3 ToVector3XY0(this Vector2 vector)
		{
			return new Vector3(vector.x, vector.y, 0);
		}

		public static Vector3 ToVector3XY1(this Vector2 vector)
		{
			return new Vector3(vector.x, vector.y, 1);
		}

        /// <summary>
        /// Return the projection/extrapolation on a point on the perpendicular line.
        /// </summary>
        /// <remarks>
        /// http://www.geodeticsolutions.com/numericalmethods/old_page/Tutorial/hard_calculations/Convert_cartesian/Cartesian_to_UTM/rectifying_point_on_a_line.htm
        /// </remarks>
        /// <param name="v1">The first vector of the line.</param>
        /// <param name="v2">The second vector of the line.</param>
        /// <param name="p">The point in space.</param>
        /// <returns></returns>
        public static Vector2 GetProjectedPointOnLine(Vector2 v1, Vector2 v2, Vector2 p)
        {
            // Get dot product of e1, e2
            var e1 = new Vector2(v2.x - v1.x, v2.y - v1.y);
            var e2 = new Vector2(p.x - v1.x, p.y - v1.y);
            float valDp = Vector2.Dot(e1, e2);
            // Get length of e2
            float len2 = e2.magnitude;
            // When p equals v1, the projection is v1 itself.
            if (len2 <= 0)
            {
                return v1;
            }
            // Get length of e1
            float len1 = e1.magnitude;
            if (len1 <= 0)
            {
                return v1;
            }
            // Reduces to dot(e1, e2) / |e1|, the signed length of p's projection along the line.
            // It is not clamped, so points past either end are extrapolated.
            double t = valDp / (len1 * len2) * len2;

            var v = new Vector2(
                (float)(v1.x + t * e1.x / len1),
                (float)(v1.y + t * e1.y / len1)
            );
            return v;
        }

        /// <summary>
        /// Return the distance from a line made of 2 vertices.
        /// </summary>
        /// <param name="v1">First vertex.</param>
        /// <param name="v2">Second vertex.</param>
        /// <param name="p">Queried point.</param>
        /// <returns>Distance between queried point p and the line.</returns>
        public static float GetPointSegmentDistance(Vector2 v1, Vector2 v2, Vector2 p)
        {
            var dx = v2.x - v1.x;
            var dy = v2.y - v1.y;
            if ((dx == 0) && (dy == 0))
            {     // It's a point not a line segment.
                dx = p.x - v1.x;
                dy = p.y - v1.y;
                return Mathf.Sqrt((dx * dx) + (dy * dy));
            }

            // Calculate the t that minimizes the distance.
            var t = (((p.x - v1.x) * dx) + ((p.y - v1.y) * dy)) /
                          ((dx * dx) + (dy * dy));

            // t is the projection parameter along the segment. Below 0 the closest point is v1,
            // above 1 it is v2, otherwise it lies between them.
            if (t < 0)
            {
                dx = p.x - v1.x;
                dy = p.y - v1.y;
            }
            else if (t > 1)
            {
                dx = p.x - v2.x;
                dy = p.y - v2.y;
            }
            else
            {
                dx = p.x - (v1.x + t * dx);
                dy = p.y - (v1.y + t * dy);
            }

            return Mathf.Sqrt((dx * dx) + (dy * dy));
        }
    }
}
