// Stand-in for Unity Physics (the body components: PhysicsVelocity, PhysicsMass, PhysicsCollider, PhysicsDamping,
// PhysicsGravityFactor, PhysicsWorldIndex, PhysicsCustomTags, PhysicsStep, PhysicsWorldSingleton, SimulationSingleton):
// not the package; the data and the mass/velocity maths the game computes with.
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public struct PhysicsVelocity : IComponentData
    {
        public float3 Linear;
        public float3 Angular;

        /// <summary>The velocities that carry a body from its current transform to a target in one step.</summary>
        public static PhysicsVelocity CalculateVelocityToTarget(in PhysicsMass bodyMass, in float3 bodyPosition, in quaternion bodyOrientation, in RigidTransform targetTransform, in float stepFrequency)
        {
            var velocity = new PhysicsVelocity();
            var worldFromBody = new RigidTransform(bodyOrientation, bodyPosition);
            var worldFromMotion = math.mul(worldFromBody, bodyMass.Transform);
            var targetFromMotion = math.mul(targetTransform, bodyMass.Transform);
            velocity.Linear = (targetFromMotion.pos - worldFromMotion.pos) * stepFrequency;
            var dq = math.mul(targetFromMotion.rot, math.inverse(worldFromMotion.rot));
            dq = math.normalize(dq);
            if (dq.value.w < 0f) dq.value = -dq.value;
            float angle = 2f * math.acos(math.clamp(dq.value.w, -1f, 1f));
            float s = math.sqrt(math.max(1f - dq.value.w * dq.value.w, 0f));
            var axisWorld = s > 1e-6f ? dq.value.xyz / s : float3.zero;
            var angularWorld = axisWorld * angle * stepFrequency;
            velocity.Angular = math.rotate(math.inverse(worldFromMotion.rot), angularWorld);
            return velocity;
        }
    }

    public struct PhysicsMass : IComponentData
    {
        public RigidTransform Transform;
        public float InverseMass;
        public float3 InverseInertia;
        public float AngularExpansionFactor;

        public float3 CenterOfMass { get => Transform.pos; set => Transform.pos = value; }
        public quaternion InertiaOrientation { get => Transform.rot; set => Transform.rot = value; }

        public bool HasInfiniteMass => InverseMass == 0f;
        public bool HasInfiniteInertia => !math.any(InverseInertia);
        public bool IsKinematic => HasInfiniteMass && HasInfiniteInertia;

        /// <summary>Mass and inertia from unit-density mass properties scaled by the body mass.</summary>
        public static PhysicsMass CreateDynamic(MassProperties massProperties, float mass)
        {
            // This stub throws only for zero or negative mass, and it always does so; a NaN or
            // infinite mass passes the test (an infinite mass gives InverseMass 0), whereas the
            // package's safety check also rejects non-finite values.
            if (mass <= 0f) throw new ArgumentException("Mass must be greater than 0", nameof(mass));
            return new PhysicsMass
            {
                Transform = massProperties.MassDistribution.Transform,
                InverseMass = math.rcp(mass),
                InverseInertia = math.rcp(massProperties.MassDistribution.InertiaTensor * mass),
                AngularExpansionFactor = massProperties.AngularExpansionFactor
            };
        }

        public static PhysicsMass CreateKinematic(MassProperties massProperties) => new PhysicsMass
        {
            Transform = massProperties.MassDistribution.Transform,
            InverseMass = 0f,
            InverseInertia = float3.zero,
            AngularExpansionFactor = massProperties.AngularExpansionFactor
        };

    }

    public struct PhysicsCollider : IComponentData
    {
        public BlobAssetReference<Collider> Value;
        public bool IsValid => Value.IsCreated;
        public MassProperties MassProperties => Value.IsCreated ? Value.Value.MassProperties : MassProperties.UnitSphere;
    }

    public struct PhysicsDamping : IComponentData
    {
        public float Linear;
        public float Angular;
    }

    public struct PhysicsGravityFactor : IComponentData
    {
        public float Value;
    }

    /// <summary>Which physics world a body belongs to (0 is the default world).</summary>
    public struct PhysicsWorldIndex : ISharedComponentData, IEquatable<PhysicsWorldIndex>
    {
        public uint Value;
        public PhysicsWorldIndex(uint worldIndex = 0) { Value = worldIndex; }
        public bool Equals(PhysicsWorldIndex other) => Value == other.Value;
        public override bool Equals(object obj) => obj is PhysicsWorldIndex o && Equals(o);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(PhysicsWorldIndex a, PhysicsWorldIndex b) => a.Value == b.Value;
        public static bool operator !=(PhysicsWorldIndex a, PhysicsWorldIndex b) => a.Value != b.Value;
    }

    public enum SimulationType : byte
    {
        NoPhysics = 0,
        UnityPhysics = 1,
        HavokPhysics = 2
    }

    public struct PhysicsStep : IComponentData
    {
        public SimulationType SimulationType;
        public float3 Gravity;
        public int SolverIterationCount;
        public Solver.StabilizationHeuristicSettings SolverStabilizationHeuristicSettings;
        public byte MultiThreaded;
        public bool SynchronizeCollisionWorld;
        public float CollisionTolerance;

        public static readonly PhysicsStep Default = new PhysicsStep
        {
            SimulationType = SimulationType.UnityPhysics,
            Gravity = -9.81f * math.up(),
            SolverIterationCount = 4,
            SolverStabilizationHeuristicSettings = Solver.StabilizationHeuristicSettings.Default,
            MultiThreaded = 1,
            SynchronizeCollisionWorld = false,
            CollisionTolerance = 0.1f
        };
    }

    public static class Solver
    {
        public struct StabilizationHeuristicSettings
        {
            public bool EnableSolverStabilization;
            public float VelocityClippingFactor;
            public float InertiaScalingFactor;
            public static readonly StabilizationHeuristicSettings Default = new StabilizationHeuristicSettings { EnableSolverStabilization = false, VelocityClippingFactor = 1f, InertiaScalingFactor = 1f };
        }
    }

    /// <summary>The built physics world, as a singleton component; queries go to its world.</summary>
    public struct PhysicsWorldSingleton : IComponentData
    {
        public PhysicsWorld PhysicsWorld;
        public PhysicsWorldIndex PhysicsWorldIndex;

        public CollisionWorld CollisionWorld => PhysicsWorld.CollisionWorld;
        public DynamicsWorld DynamicsWorld => PhysicsWorld.DynamicsWorld;
        public int NumBodies => PhysicsWorld.NumBodies;
        public int NumDynamicBodies => PhysicsWorld.NumDynamicBodies;
        public Unity.Collections.NativeArray<RigidBody> Bodies => PhysicsWorld.Bodies;
        public int GetRigidBodyIndex(Entity entity) => PhysicsWorld.GetRigidBodyIndex(entity);
        public bool CastRay(RaycastInput input) => PhysicsWorld.CastRay(input);
        public bool CastRay(RaycastInput input, out RaycastHit closestHit) => PhysicsWorld.CastRay(input, out closestHit);
        public bool CastRay(RaycastInput input, ref Unity.Collections.NativeList<RaycastHit> allHits) => PhysicsWorld.CastRay(input, ref allHits);
        public bool CastCollider(ColliderCastInput input, out ColliderCastHit closestHit) => PhysicsWorld.CastCollider(input, out closestHit);
    }

    /// <summary>The simulation of the last step, as a singleton component: its type and its events.</summary>
    public struct SimulationSingleton : IComponentData
    {
        public SimulationType Type;
        internal int m_SimulationId;
        internal Simulation Simulation => Simulation.Get(m_SimulationId);
    }
}
