using UnityEngine;

namespace Drasario.Common
{
    public static class PlaneExtensions
	{
		/// <summary>
		/// Creates a plane with a normal and central point.
		/// </summary>
		/// <param name="normal">Plane normal.</param>
		/// <param name="point">Central point.</param>
		public static void Set(ref Plane plane, Vector3 normal, Vector3 point)
		{
			plane.normal = normal;
			// Unity keeps planes as dot(normal, p) + distance = 0, so the distance is the negated
			// projection of the point onto the normal. Example: normal (0,1,0) through (0,5,0)
			// gives distance -5.
			plane.distance = -normal.DotProduct(point);
		}

		/// <summary>
		/// The pseudo-origin of the plane used as the reference point to retrieve
		/// the distance to a projected point from a Ray.
		/// </summary>
		public static Vector3 GetPseudoOrigin(this Plane plane)
		{
			// For a unit normal this is the point of the plane nearest the world origin; with a
			// non-unit normal the result is scaled by its squared length.
			return plane.normal * -plane.distance;
		}

		/// <summary>
		/// Projects a point onto a plane.
		/// </summary>
		/// <param name="plane">Plane.</param>
		/// <param name="inPoint">Point to project.</param>
		public static Vector3 GetClosestPlanePoint(this Plane plane, Vector3 inPoint)
		{
			// Signed distance: positive on the side the normal points to, so subtracting along the
			// normal moves the point onto the plane from either side.
			float distToPlane = plane.GetDistanceToPoint(inPoint);
			return (inPoint - (distToPlane * plane.normal));
		}

		/// <summary>
		/// Projects a ray onto the plane.
		/// </summary>
		/// <param name="plane">Plane.</param>
		/// <param name="ray">Ray.</param>
		/// <param name="rayTouched">If set to <c>true</c> ray touched.</param>
		public static Vector3 GetProjectedPoint(this Plane plane, Ray ray, out bool rayTouched)
		{
			float distToPlane;
			// When the ray misses, the point is still built from the distance Raycast reports, so
			// check rayTouched before using the result.
			rayTouched = plane.Raycast(ray, out distToPlane);
			return (ray.GetPoint(distToPlane));
		}

		/// <summary>
		/// Returns the normalized plane.
		/// </summary>
		/// <returns>The normalized plane.</returns>
		public static Plane ComputeNormalized(this Plane plane)
		{
			float normMagnitude = plane.normal.magnitude;
			// A zero-length normal gives NaN in both fields; dividing the distance too keeps the
			// plane at the same place in space.
			plane.normal = plane.normal / normMagnitude;
			plane.distance = plane.distance / normMagnitude;
			return plane;
		}

		/// <summary>
		/// Gets, from two planes, the average normal and point to form the average plane.
		/// </summary>
		/// <returns>The average plane.</returns>
		/// <param name="firstPlane">First plane.</param>
		/// <param name="secondPlane">Second plane.</param>
		public static Plane ComputeAveragePlane(this Plane firstPlane, Plane secondPlane)
		{
			Vector3 avgNormal = (firstPlane.normal + secondPlane.normal).normalized;
			float avgDistance = 0.5f * (firstPlane.distance + secondPlane.distance);
			// Averaging distances only keeps both inputs' meaning when their normals are unit
			// length and point roughly the same way.
			return new Plane(avgNormal, avgDistance);
		}
	}
}
