// Stand-in for Unity Physics (Unity.Physics.Extensions: PhysicsComponentExtensions, PhysicsWorldExtensions):
// not the package; impulses and velocities with the mass maths of the package (inverse mass, inverse inertia in the
// body's motion space).
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics.Extensions
{
    public static class PhysicsComponentExtensions
    {
        public static float GetEffectiveMass(this in PhysicsMass bodyMass, in float3 position, in quaternion orientation, in float3 impulse, in float3 point)
        {
            var worldFromMotion = math.mul(new RigidTransform(orientation, position), bodyMass.Transform);
            var arm = point - worldFromMotion.pos;
            var dir = math.normalizesafe(impulse);
            var jacAng = math.rotate(math.inverse(worldFromMotion.rot), math.cross(arm, dir));
            float inv = bodyMass.InverseMass + math.dot(jacAng * jacAng, bodyMass.InverseInertia);
            return inv > 0f ? 1f / inv : 0f;
        }

        public static float3 GetCenterOfMassWorldSpace(this in PhysicsMass bodyMass, in float3 position, in quaternion orientation) =>
            math.transform(new RigidTransform(orientation, position), bodyMass.CenterOfMass);

        public static float3 GetLinearVelocity(this in PhysicsVelocity velocityData, in PhysicsMass massData, in float3 position, in quaternion orientation, in float3 point)
        {
            var worldFromMotion = math.mul(new RigidTransform(orientation, position), massData.Transform);
            var angularWorld = math.rotate(worldFromMotion.rot, velocityData.Angular);
            return velocityData.Linear + math.cross(angularWorld, point - worldFromMotion.pos);
        }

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

        public static void ApplyExplosionForce(ref this PhysicsVelocity bodyVelocity, in PhysicsMass bodyMass, in PhysicsCollider collider, in float3 position, in quaternion orientation,
            float explosionForce, in float3 explosionPosition, float explosionRadius, float timeStep, in float3 up, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            var com = bodyMass.GetCenterOfMassWorldSpace(position, orientation);
            var dir = com - explosionPosition + up * upwardsModifier;
            float dist = math.length(dir);
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float falloff = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            var impulse = math.normalizesafe(dir) * explosionForce * falloff;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) impulse *= timeStep;
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange) bodyVelocity.Linear += impulse;
            else bodyVelocity.ApplyLinearImpulse(bodyMass, impulse);
        }

        public static PhysicsVelocity CalculateVelocityToTarget(this in PhysicsMass bodyMass, in float3 position, in quaternion orientation, in RigidTransform targetTransform, in float stepFrequency) =>
            PhysicsVelocity.CalculateVelocityToTarget(bodyMass, position, orientation, targetTransform, stepFrequency);
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public static class PhysicsWorldExtensions
    {
        public static int GetRigidBodyIndex(this in PhysicsWorld world, Entity entity) => world.CollisionWorld.GetRigidBodyIndex(entity);

        public static CollisionFilter GetCollisionFilter(this in PhysicsWorld world, int rigidBodyIndex)
        {
            if (!(0 <= rigidBodyIndex && rigidBodyIndex < world.NumBodies)) return CollisionFilter.Zero;
            var c = world.Bodies[rigidBodyIndex].Collider;
            return c.IsCreated ? c.Value.GetCollisionFilter() : CollisionFilter.Zero;
        }

        public static float GetMass(this in PhysicsWorld world, int rigidBodyIndex)
        {
            if (!(0 <= rigidBodyIndex && rigidBodyIndex < world.NumDynamicBodies)) return 0f;
            var inv = world.MotionVelocities[rigidBodyIndex].InverseMass;
            return inv == 0f ? 0f : 1f / inv;
        }

        public static float3 GetCenterOfMass(this in PhysicsWorld world, int rigidBodyIndex) =>
            0 <= rigidBodyIndex && rigidBodyIndex < world.NumDynamicBodies ? world.MotionDatas[rigidBodyIndex].WorldFromMotion.pos :
            0 <= rigidBodyIndex && rigidBodyIndex < world.NumBodies ? world.Bodies[rigidBodyIndex].WorldFromBody.pos : float3.zero;

        public static float3 GetLinearVelocity(this in PhysicsWorld world, int rigidBodyIndex) =>
            0 <= rigidBodyIndex && rigidBodyIndex < world.NumDynamicBodies ? world.MotionVelocities[rigidBodyIndex].LinearVelocity : float3.zero;

        public static float3 GetAngularVelocity(this in PhysicsWorld world, int rigidBodyIndex)
        {
            if (!(0 <= rigidBodyIndex && rigidBodyIndex < world.NumDynamicBodies)) return float3.zero;
            return math.rotate(world.MotionDatas[rigidBodyIndex].WorldFromMotion.rot, world.MotionVelocities[rigidBodyIndex].AngularVelocity);
        }

        public static void CalculateVelocityToTarget(this in PhysicsWorld world, int rigidBodyIndex, in RigidTransform targetTransform, in float timestep,
            out float3 requiredLinearVelocity, out float3 requiredAngularVelocity) =>
            world.CalculateVelocityToTarget(rigidBodyIndex, targetTransform, timestep, out requiredLinearVelocity, out requiredAngularVelocity);
    }
}
