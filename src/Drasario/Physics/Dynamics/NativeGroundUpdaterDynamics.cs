/*
 * Finds the ground under a body by casting a vertical ray through its position. The ground plane
 * is set from the hit point and surface normal, or from the ray's lower end with world up when
 * nothing is hit.
 */
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics.Dynamics {

    public struct NativeGroundUpdaterDynamics
    {
        public float3 UpperRaycastOffset;
        public float3 LowerRaycastOffset;
        public float UpperRaycastDistance;
        public float LowerRaycastDistance;

        public void Init(GroundUpdaterDynamicsData groundUpdaterDynamicsData)
        {
            ApplyData(groundUpdaterDynamicsData);
            // The offsets are built here from the distances just applied. A later ApplyData call
            // changes only the distances, not these offsets.
            UpperRaycastOffset = new float3(0.0f, UpperRaycastDistance, 0.0f);
            // With distances 3 and 3, the ray runs from position + (0, 3, 0) to position + (0, -3,
            // 0).
            LowerRaycastOffset = new float3(0.0f, -LowerRaycastDistance, 0.0f);
        }

        public void ApplyData(GroundUpdaterDynamicsData groundUpdatingDynamicsData)
        {
            UpperRaycastDistance = groundUpdatingDynamicsData.UpperRaycastDistance;
            LowerRaycastDistance = groundUpdatingDynamicsData.LowerRaycastDistance;
        }

        public void Simulate(ref NativeDynamics nativeDynamics, in PhysicsWorld physicsWorld, in CollisionFilter collisionFilter)
        {

            //Raycast
            RaycastInput raycastInput = new RaycastInput()
            {
                Filter = collisionFilter,
                Start = nativeDynamics.Position + UpperRaycastOffset,
                End = nativeDynamics.Position + LowerRaycastOffset
            };
            // The defaults for a miss: a flat, upward-facing ground at the lowest point the ray
            // reached.
            float3 pos = raycastInput.End;
            float3 dir = math.up();

            if (physicsWorld.CastRay(raycastInput, out RaycastHit closestHit))
            {
                pos = closestHit.Position;
                // On a hit, the closest surface along the ray gives both the plane's point and its
                // normal.
                dir = closestHit.SurfaceNormal;
            }

            // Update ground now
            nativeDynamics.SetGround(dir, pos, float3.zero);
        }
    }
}
