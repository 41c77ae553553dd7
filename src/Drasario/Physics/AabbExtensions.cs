/*
 * Extension methods on a Unity.Physics Aabb that return the box center moved along z (front and
 * rear) or along x (right and left) by half of the matching Extents component. The y coordinate is
 * never changed.
 */
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics
{
    public static class AabbExtensions
    {
        /// <summary>
        /// Example: with Center.z = 1 and Extents.z = 4 this gives z = 3, and GetRearCenterPosition
        /// gives z = -1.
        /// </summary>
        public static float3 GetFrontCenterPosition(this Aabb aabb)
        {
            float3 frontCenterPosition = aabb.Center;
            frontCenterPosition.z += aabb.Extents.z * 0.5f;
            return frontCenterPosition;
        }

        public static float3 GetRearCenterPosition(this Aabb aabb)
        {
            float3 rearCenterPosition = aabb.Center;
            rearCenterPosition.z -= aabb.Extents.z * 0.5f;
            return rearCenterPosition;
        }

        public static float3 GetRightCenterPosition(this Aabb aabb)
        {
            float3 rightCenterPosition = aabb.Center;
            rightCenterPosition.x += aabb.Extents.x * 0.5f;
            return rightCenterPosition;
        }

        public static float3 GetLeftCenterPosition(this Aabb aabb)
        {
            float3 leftCenterPosition = aabb.Center;
            leftCenterPosition.x -= aabb.Extents.x * 0.5f;
            return leftCenterPosition;
        }
    }
}
