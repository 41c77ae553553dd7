#region Imports

using System.Runtime.CompilerServices;
using Unity.Mathematics;
using Unity.Physics;
using static Drasario.DOTS.MathUtils;
using static Unity.Mathematics.math;

#endregion

namespace Drasario.Physics
{
    /// <summary>
    /// Extension methods for physics planes.
    /// </summary>
    public static class PhysicsPlaneExtensions
    {
        #region Plane Methods

        /// <summary>
        /// Sets the plane using a normal and a point on the plane.
        /// </summary>
        /// <param name="plane">The plane to set.</param>
        /// <param name="normal">The normal of the plane.</param>
        /// <param name="point">A point on the plane.</param>
        public static void Set(ref Plane plane, float3 normal, float3 point)
        {
            plane.Normal = normal;
            // Stores the plane as dot(normal, p) + Distance = 0, so Distance is the negated
            // projection of the point onto the normal; with normal (0,1,0) and point (0,5,0),
            // Distance is -5.
            plane.Distance = dot(-normal, point);
        }

        /// <summary>
        /// Gets the pseudo-origin of the plane.
        /// </summary>
        /// <param name="plane">The plane.</param>
        /// <returns>The pseudo-origin point.</returns>
        public static float3 GetPseudoOrigin(this Plane plane) => plane.Normal * -plane.Distance;

        /// <summary>
        /// Gets the closest point on the plane to a given point.
        /// </summary>
        /// <param name="plane">The plane.</param>
        /// <param name="inPoint">The point to find the closest plane point to.</param>
        /// <returns>The closest point on the plane.</returns>
        public static float3 GetClosestPlanePoint(this Plane plane, float3 inPoint) => plane.Projection(inPoint);

        /// <summary>
        /// Raycasts against the plane.
        /// </summary>
        /// <param name="distance">The distance of the raycast.</param>
        /// <returns>True if the raycast hits the plane; otherwise, false.</returns>
        public static bool Raycast(this Plane plane, Ray ray, out float distance)
        {
            // The ray direction is normalized first, so the returned distance is measured in world
            // units along the ray, not as a fraction of Displacement.
            float alpha = dot(normalizesafe(ray.Displacement), plane.Normal);
            // beta is the signed distance from the origin to the plane, negated, so beta / alpha
            // gives the travel along the ray needed to reach the plane.
            float beta = -dot(ray.Origin, plane.Normal) - plane.Distance;
            // A ray nearly parallel to the plane has no usable intersection; dividing by an alpha
            // this small would give an enormous or infinite distance.
            if (Approximately(alpha, 0f, 9.536743e-07f))
            {
                distance = 0.0f;
                return false;
            }
            // Only hits ahead of the origin count; a plane behind the ray gives a negative
            // distance and a false result, although the distance is still written out.
            distance = beta / alpha;
            return distance > 0.0f;
        }

        /// <summary>
        /// Casts a ray to the plane and returns the projected point.
        /// </summary>
        /// <param name="projectedPoint">The projected point on the plane.</param>
        /// <returns>True if the ray hits the plane; otherwise, false.</returns>
        public static bool GetProjectedPoint(this Plane plane, Ray ray, out float3 projectedPoint)
        {
            // The point is computed even when the raycast fails, so a false result leaves the
            // origin (parallel case) or a point behind the ray in projectedPoint.
            var result = plane.Raycast(ray, out float raycastDistance);
            float3 rayDir = normalizesafe(ray.Displacement);
            projectedPoint = ray.Origin + rayDir * raycastDistance;
            return result;
        }

        /// <summary>
        /// Computes a normalized plane.
        /// </summary>
        /// <param name="plane">The plane to normalize.</param>
        /// <returns>The normalized plane.</returns>
        public static Plane ComputeNormalized(this Plane plane)
        {
            // A zero-length normal divides by zero here and yields non-finite components.
            var length = math.length(plane.Normal);
            // Normal and Distance are both scaled by the same factor, so the set of points on the
            // plane stays the same.
            plane.Normal /= length;
            plane.Distance /= length;
            return plane;
        }

        /// <summary>
        /// Computes the average plane from two planes.
        /// </summary>
        /// <param name="firstPlane">The first plane.</param>
        /// <param name="secondPlane">The second plane.</param>
        /// <returns>The average plane.</returns>
        public static Plane ComputeAveragePlane(Plane firstPlane, Plane secondPlane)
        {
            // Opposite normals sum to zero, and normalizing a zero vector gives non-finite
            // components.
            float3 newNormal = normalize(firstPlane.Normal + secondPlane.Normal);
            // Averaging distances matches the plane between the two only when both inputs are
            // normalized and their normals are close.
            float newDistance = 0.5f * (firstPlane.Distance + secondPlane.Distance);
            return new Plane(newNormal, newDistance);
        }

        /// <summary>
        /// Computes a plane from three points.
        /// </summary>
        /// <param name="pointA">The first point.</param>
        /// <param name="pointB">The second point.</param>
        /// <param name="pointC">The third point.</param>
        /// <returns>The computed plane.</returns>
        public static Plane ComputePlane(float3 pointA, float3 pointB, float3 pointC) => Math.PlaneFromTwoEdges(pointA, pointB - pointA, pointC - pointA);

        /// <summary>
        /// Computes a plane from a position and direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Plane PlaneFromDirection(float3 origin, float3 direction) => Math.PlaneFromDirection(origin, direction);

        #endregion
    }
}
