/*
 * ECS component with raycast settings: an upper and a lower distance, a Unity Physics
 * CollisionFilter that decides which bodies a cast can hit, and a racing-line ground toggle.
 */
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Vehicle.DOTS
{
    public struct VehicleDynamicsRaycastComponentData : IComponentData
    {
        public float UpperRaycastDistance;
        public float LowerRaycastDistance; 

        public CollisionFilter RaycastCollisionFilter;
        public bool UseRacingLineGround;
    }
}
