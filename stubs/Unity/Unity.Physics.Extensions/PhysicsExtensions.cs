// Stand-in for Unity Physics (Unity.Physics.Extensions: PhysicsComponentExtensions, PhysicsWorldExtensions):
// not the package; impulses and velocities with the mass maths of the package (inverse mass, inverse inertia in the
// body's motion space).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics.Extensions
{
    public static class PhysicsComponentExtensions
    {
        public static float3 GetAngularVelocityWorldSpace(this in PhysicsVelocity velocityData, in PhysicsMass massData, in quaternion orientation) =>
            math.rotate(math.mul(orientation, massData.InertiaOrientation), velocityData.Angular);

        public static void SetAngularVelocityWorldSpace(ref this PhysicsVelocity velocityData, in PhysicsMass massData, in quaternion orientation, in float3 angularVelocity) =>
            velocityData.Angular = math.rotate(math.inverse(math.mul(orientation, massData.InertiaOrientation)), angularVelocity);

        public static void ApplyLinearImpulse(ref this PhysicsVelocity velocityData, in PhysicsMass massData, in float3 impulse) =>
            velocityData.Linear += impulse * massData.InverseMass;

        /// <summary>The impulse is in the body's motion space (inertia frame).</summary>
        public static void ApplyAngularImpulse(ref this PhysicsVelocity velocityData, in PhysicsMass massData, in float3 impulse) =>
            velocityData.Angular += impulse * massData.InverseInertia;

        /// <summary>An impulse at a world point: linear change plus the angular change of its moment about the centre of mass.</summary>
        public static void ApplyImpulse(ref this PhysicsVelocity pv, in PhysicsMass pm, in float3 position, in quaternion orientation, in float3 impulse, in float3 point)
        {
            pv.ApplyLinearImpulse(pm, impulse);
            var worldFromMotion = math.mul(new RigidTransform(orientation, position), pm.Transform);
            var angularImpulseWorld = math.cross(point - worldFromMotion.pos, impulse);
            var angularImpulseMotion = math.rotate(math.inverse(worldFromMotion.rot), angularImpulseWorld);
            pv.ApplyAngularImpulse(pm, angularImpulseMotion);
        }

        public static PhysicsVelocity CalculateVelocityToTarget(this in PhysicsMass bodyMass, in float3 position, in quaternion orientation, in RigidTransform targetTransform, in float stepFrequency) =>
            PhysicsVelocity.CalculateVelocityToTarget(bodyMass, position, orientation, targetTransform, stepFrequency);
    }

    public static class PhysicsWorldExtensions
    {
        public static int GetRigidBodyIndex(this in PhysicsWorld world, Entity entity) => world.CollisionWorld.GetRigidBodyIndex(entity);

        public static void CalculateVelocityToTarget(this in PhysicsWorld world, int rigidBodyIndex, in RigidTransform targetTransform, in float timestep,
            out float3 requiredLinearVelocity, out float3 requiredAngularVelocity) =>
            world.CalculateVelocityToTarget(rigidBodyIndex, targetTransform, timestep, out requiredLinearVelocity, out requiredAngularVelocity);
    }
}
