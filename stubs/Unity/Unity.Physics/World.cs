// Stand-in for Unity Physics (RigidBody, MotionVelocity, MotionData, CollisionWorld, DynamicsWorld, PhysicsWorld):
// not the package; the world holds its bodies (dynamic ones first, as the package orders them) and answers
// queries by testing every body.
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics
{
    public unsafe struct RigidBody
    {
        public BlobAssetReference<Collider> Collider;
        public RigidTransform WorldFromBody;
        public Entity Entity;
        public float Scale;
        public byte CustomTags;

        public Aabb CalculateAabb()
        {
            if (!Collider.IsCreated) return new Aabb { Min = WorldFromBody.pos, Max = WorldFromBody.pos };
            return Collider.Value.CalculateAabb(WorldFromBody, Scale == 0f ? 1f : Scale);
        }

        public bool CastRay(RaycastInput input, out RaycastHit closestHit)
        {
            closestHit = default;
            if (!Collider.IsCreated) return false;
            float scale = Scale == 0f ? 1f : Scale;
            var inv = math.inverse(WorldFromBody);
            var o = math.transform(inv, input.Start) / scale;
            var d = math.rotate(inv.rot, input.End - input.Start) / scale;
            if (!ColliderQueries.RayCollider(o, d, input.Filter, (Collider*)Collider.GetUnsafePtr(), out float f, out float3 n, out var key))
                return false;
            closestHit = new RaycastHit
            {
                Fraction = f,
                Position = input.Start + (input.End - input.Start) * f,
                SurfaceNormal = math.rotate(WorldFromBody.rot, n),
                ColliderKey = key,
                Material = Collider.Value.GetMaterial(key),
                Entity = Entity,
                RigidBodyIndex = -1
            };
            return true;
        }
    }

    public struct MotionVelocity
    {
        public float3 LinearVelocity;
        public float3 AngularVelocity;
        public float3 InverseInertia;
        public float InverseMass;
        public float AngularExpansionFactor;
        public float GravityFactor;
        public bool IsKinematic => InverseMass == 0f && math.all(InverseInertia == float3.zero);
        public bool HasInfiniteMass => InverseMass == 0f;
        public bool HasInfiniteInertia => math.all(InverseInertia == float3.zero);
    }

    public struct MotionData
    {
        public RigidTransform WorldFromMotion;
        public RigidTransform BodyFromMotion;
        public float LinearDamping;
        public float AngularDamping;
    }

    public struct CollisionWorld : IDisposable
    {
        internal NativeArray<RigidBody> m_Bodies;
        internal int m_NumDynamicBodies;

        public NativeArray<RigidBody> Bodies => m_Bodies;
        public int NumBodies => m_Bodies.IsCreated ? m_Bodies.Length : 0;
        public int NumDynamicBodies => m_NumDynamicBodies;

        public CollisionWorld(int numStaticBodies, int numDynamicBodies)
        {
            m_Bodies = new NativeArray<RigidBody>(numStaticBodies + numDynamicBodies, Allocator.Persistent);
            m_NumDynamicBodies = numDynamicBodies;
        }

        public int GetRigidBodyIndex(Entity entity)
        {
            for (int i = 0; i < NumBodies; i++) if (m_Bodies[i].Entity == entity) return i;
            return -1;
        }

        public bool CastRay(RaycastInput input) => CastRay(input, out _);

        public bool CastRay(RaycastInput input, out RaycastHit closestHit)
        {
            closestHit = default;
            float best = float.MaxValue; bool hit = false;
            for (int i = 0; i < NumBodies; i++)
            {
                if (m_Bodies[i].CastRay(input, out var h) && h.Fraction < best)
                {
                    best = h.Fraction; h.RigidBodyIndex = i; closestHit = h; hit = true;
                }
            }
            return hit;
        }

        public bool CastRay(RaycastInput input, ref NativeList<RaycastHit> allHits)
        {
            bool any = false;
            for (int i = 0; i < NumBodies; i++)
            {
                if (m_Bodies[i].CastRay(input, out var h)) { h.RigidBodyIndex = i; allHits.Add(h); any = true; }
            }
            return any;
        }

        public bool CastCollider(ColliderCastInput input) => CastCollider(input, out _);

        /// <summary>The cast collider is swept by its centre: a ray from Start to End with the collider's filter.</summary>
        public unsafe bool CastCollider(ColliderCastInput input, out ColliderCastHit closestHit)
        {
            closestHit = default;
            if (input.Collider == null) return false;
            var ray = new RaycastInput { Start = input.Start, End = input.End, Filter = input.Collider->GetCollisionFilter() };
            if (!CastRay(ray, out var hit)) return false;
            closestHit = new ColliderCastHit
            {
                Fraction = hit.Fraction, Position = hit.Position, SurfaceNormal = hit.SurfaceNormal, RigidBodyIndex = hit.RigidBodyIndex,
                ColliderKey = hit.ColliderKey, QueryColliderKey = ColliderKey.Empty, Material = hit.Material, Entity = hit.Entity
            };
            return true;
        }

        public void Dispose() { if (m_Bodies.IsCreated) m_Bodies.Dispose(); m_Bodies = default; m_NumDynamicBodies = 0; }
    }

    public struct DynamicsWorld : IDisposable
    {
        internal NativeArray<MotionData> m_MotionDatas;
        internal NativeArray<MotionVelocity> m_MotionVelocities;
        public NativeArray<MotionData> MotionDatas => m_MotionDatas;

        public DynamicsWorld(int numMotions)
        {
            m_MotionDatas = new NativeArray<MotionData>(numMotions, Allocator.Persistent);
            m_MotionVelocities = new NativeArray<MotionVelocity>(numMotions, Allocator.Persistent);
        }

        public void Dispose()
        {
            if (m_MotionDatas.IsCreated) m_MotionDatas.Dispose();
            if (m_MotionVelocities.IsCreated) m_MotionVelocities.Dispose();
            m_MotionDatas = default; m_MotionVelocities = default;
        }
    }

    public struct PhysicsWorld : IDisposable
    {
        public CollisionWorld CollisionWorld;
        public DynamicsWorld DynamicsWorld;

        /// <summary>
        /// In this stub numJoints is ignored and no joint storage is made, unlike the package,
        /// which sizes the dynamics world's joints with it.
        /// </summary>
        public PhysicsWorld(int numStaticBodies, int numDynamicBodies, int numJoints)
        {
            CollisionWorld = new CollisionWorld(numStaticBodies, numDynamicBodies);
            DynamicsWorld = new DynamicsWorld(numDynamicBodies);
        }

        public int NumBodies => CollisionWorld.NumBodies;
        public int NumDynamicBodies => CollisionWorld.NumDynamicBodies;
        public NativeArray<RigidBody> Bodies => CollisionWorld.Bodies;
        public NativeArray<MotionData> MotionDatas => DynamicsWorld.MotionDatas;

        public int GetRigidBodyIndex(Entity entity) => CollisionWorld.GetRigidBodyIndex(entity);

        /// <summary>The velocities that bring a dynamic body from its pose in this world to the target in one step.</summary>
        public void CalculateVelocityToTarget(int rigidBodyIndex, in RigidTransform targetTransform, in float timestep,
            out float3 requiredLinearVelocity, out float3 requiredAngularVelocity)
        {
            requiredLinearVelocity = float3.zero;
            requiredAngularVelocity = float3.zero;
            if (!(0 <= rigidBodyIndex && rigidBodyIndex < NumDynamicBodies) || timestep <= 0f) return;
            var md = MotionDatas[rigidBodyIndex];
            var body = Bodies[rigidBodyIndex];
            var mass = new PhysicsMass { Transform = md.BodyFromMotion };
            var v = PhysicsVelocity.CalculateVelocityToTarget(mass, body.WorldFromBody.pos, body.WorldFromBody.rot, targetTransform, 1f / timestep);
            requiredLinearVelocity = v.Linear;
            requiredAngularVelocity = math.rotate(md.WorldFromMotion.rot, v.Angular);
        }

        public bool CastRay(RaycastInput input) => CollisionWorld.CastRay(input);
        public bool CastRay(RaycastInput input, out RaycastHit closestHit) => CollisionWorld.CastRay(input, out closestHit);
        public bool CastRay(RaycastInput input, ref NativeList<RaycastHit> allHits) => CollisionWorld.CastRay(input, ref allHits);
        public bool CastCollider(ColliderCastInput input) => CollisionWorld.CastCollider(input);
        public bool CastCollider(ColliderCastInput input, out ColliderCastHit closestHit) => CollisionWorld.CastCollider(input, out closestHit);

        public void Dispose() { CollisionWorld.Dispose(); DynamicsWorld.Dispose(); }
    }
}
