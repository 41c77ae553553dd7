// Stand-in for Unity Physics (Unity.Physics.Systems: PhysicsSystemGroup and its groups, BuildPhysicsWorld,
// the contact and jacobian steps, integration, ExportPhysicsWorld): not the package. Each fixed step builds the
// world from the entities with a PhysicsCollider and a PhysicsWorldIndex, finds contacts by bounding boxes (see
// Simulation), and moves the bodies that have a PhysicsVelocity by their velocities and gravity. No contact solver.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Physics.Systems
{
    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    public partial class PhysicsSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateBefore(typeof(PhysicsSystemGroup))]
    public partial class BeforePhysicsSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(FixedStepSimulationSystemGroup))]
    [UpdateAfter(typeof(PhysicsSystemGroup))]
    public partial class AfterPhysicsSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSystemGroup), OrderFirst = true)]
    public partial class PhysicsInitializeGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    [UpdateAfter(typeof(PhysicsInitializeGroup))]
    public partial class PhysicsSimulationGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSimulationGroup), OrderFirst = true)]
    public partial class PhysicsCreateBodyPairsGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSimulationGroup))]
    [UpdateAfter(typeof(PhysicsCreateBodyPairsGroup))]
    public partial class PhysicsCreateContactsGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSimulationGroup))]
    [UpdateAfter(typeof(PhysicsCreateContactsGroup))]
    public partial class PhysicsCreateJacobiansGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(PhysicsSimulationGroup), OrderLast = true)]
    [UpdateAfter(typeof(PhysicsCreateJacobiansGroup))]
    public partial class PhysicsSolveAndIntegrateGroup : ComponentSystemGroup { }

    /// <summary>Shared state of one world's physics step.</summary>
    internal static class PhysicsStepState
    {
        internal sealed class State
        {
            public PhysicsWorld World;
            public readonly Simulation Simulation = new Simulation();
            public bool Enabled;
            public float3 Gravity;
            public readonly List<Entity> DynamicEntities = new List<Entity>();
        }

        static readonly Dictionary<World, State> s_States = new Dictionary<World, State>();

        internal static State For(World world)
        {
            lock (s_States)
            {
                if (!s_States.TryGetValue(world, out var s)) { s = new State(); s_States.Add(world, s); }
                return s;
            }
        }

        internal static void Remove(World world)
        {
            lock (s_States)
            {
                if (s_States.TryGetValue(world, out var s)) { s.World.Dispose(); s_States.Remove(world); }
            }
        }
    }

    /// <summary>Builds the physics world (dynamic bodies first) and publishes PhysicsWorldSingleton and SimulationSingleton.</summary>
    [UpdateInGroup(typeof(PhysicsInitializeGroup), OrderFirst = true)]
    public partial class BuildPhysicsWorld : SystemBase
    {
        EntityQuery _bodies;
        EntityQuery _step;
        Entity _worldSingleton;
        Entity _simulationSingleton;

        protected internal override void OnCreate()
        {
            // The body query requires a PhysicsCollider, so an entity that has a PhysicsVelocity
            // but no collider is neither put in the world nor integrated. Unity Physics still
            // builds and moves such a dynamic body without a collider.
            _bodies = GetEntityQuery(ComponentType.ReadOnly<PhysicsCollider>(), ComponentType.ReadOnly<PhysicsWorldIndex>());
            _step = GetEntityQuery(ComponentType.ReadOnly<PhysicsStep>());
            _worldSingleton = EntityManager.CreateEntity(ComponentType.ReadWrite<PhysicsWorldSingleton>());
            _simulationSingleton = EntityManager.CreateEntity(ComponentType.ReadWrite<SimulationSingleton>());
            var state = PhysicsStepState.For(World);
            EntityManager.SetComponentData(_simulationSingleton, new SimulationSingleton { Type = SimulationType.UnityPhysics, m_SimulationId = state.Simulation.Id });
        }

        protected internal override void OnDestroy() { PhysicsStepState.Remove(World); }

        protected internal override void OnUpdate()
        {
            var state = PhysicsStepState.For(World);
            var step = PhysicsStep.Default;
            if (_step.CalculateEntityCount() == 1) step = _step.GetSingleton<PhysicsStep>();
            state.Enabled = step.SimulationType != SimulationType.NoPhysics;
            state.Gravity = step.Gravity;

            var em = EntityManager;
            var dynamicList = new List<Entity>();
            var staticList = new List<Entity>();
            var entities = _bodies.ToEntityArray(Allocator.Temp);
            foreach (var e in entities)
            {
                if (em.GetSharedComponent<PhysicsWorldIndex>(e).Value != 0) continue;
                if (em.HasComponent<PhysicsVelocity>(e)) dynamicList.Add(e); else staticList.Add(e);
            }
            entities.Dispose();

            state.World.Dispose();
            var world = new PhysicsWorld(staticList.Count, dynamicList.Count, 0);
            var bodies = world.CollisionWorld.m_Bodies;
            int index = 0;
            foreach (var e in dynamicList) bodies[index++] = MakeBody(em, e);
            foreach (var e in staticList) bodies[index++] = MakeBody(em, e);
            for (int i = 0; i < dynamicList.Count; i++)
            {
                var e = dynamicList[i];
                var mass = em.HasComponent<PhysicsMass>(e) ? em.GetComponentData<PhysicsMass>(e) : PhysicsMass.CreateKinematic(MassProperties.UnitSphere);
                var vel = em.GetComponentData<PhysicsVelocity>(e);
                var damping = em.HasComponent<PhysicsDamping>(e) ? em.GetComponentData<PhysicsDamping>(e) : default;
                float gravityFactor = em.HasComponent<PhysicsGravityFactor>(e) ? em.GetComponentData<PhysicsGravityFactor>(e).Value : (mass.InverseMass == 0f ? 0f : 1f);
                world.DynamicsWorld.m_MotionVelocities[i] = new MotionVelocity
                {
                    LinearVelocity = vel.Linear, AngularVelocity = vel.Angular, InverseInertia = mass.InverseInertia, InverseMass = mass.InverseMass,
                    AngularExpansionFactor = mass.AngularExpansionFactor, GravityFactor = gravityFactor
                };
                world.DynamicsWorld.m_MotionDatas[i] = new MotionData
                {
                    WorldFromMotion = math.mul(bodies[i].WorldFromBody, mass.Transform), BodyFromMotion = mass.Transform,
                    LinearDamping = damping.Linear, AngularDamping = damping.Angular
                };
            }
            state.World = world;
            state.DynamicEntities.Clear();
            state.DynamicEntities.AddRange(dynamicList);

            em.SetComponentData(_worldSingleton, new PhysicsWorldSingleton { PhysicsWorld = world, PhysicsWorldIndex = new PhysicsWorldIndex(0) });
            em.SetComponentData(_simulationSingleton, new SimulationSingleton { Type = step.SimulationType, m_SimulationId = state.Simulation.Id });
            state.Simulation.Clear();
        }

        static RigidBody MakeBody(EntityManager em, Entity e)
        {
            var t = RigidTransform.identity;
            float scale = 1f;
            if (em.HasComponent<LocalTransform>(e))
            {
                var lt = em.GetComponentData<LocalTransform>(e);
                t = new RigidTransform(lt.Rotation, lt.Position);
                scale = lt.Scale == 0f ? 1f : lt.Scale;
            }
            else if (em.HasComponent<LocalToWorld>(e))
            {
                var l2w = em.GetComponentData<LocalToWorld>(e);
                t = Math.DecomposeRigidBodyTransform(l2w.Value);
            }
            return new RigidBody
            {
                Collider = em.GetComponentData<PhysicsCollider>(e).Value,
                WorldFromBody = t,
                Entity = e,
                Scale = scale
            };
        }
    }

    /// <summary>Finds the step's contacts and trigger events.</summary>
    [UpdateInGroup(typeof(PhysicsCreateContactsGroup), OrderFirst = true)]
    public partial class CreateContactsSystem : SystemBase
    {
        protected internal override void OnUpdate()
        {
            var state = PhysicsStepState.For(World);
            if (state.Enabled) state.Simulation.FindContacts(state.World);
        }
    }

    /// <summary>Contacts are final here: collision events are raised for those still enabled.</summary>
    [UpdateInGroup(typeof(PhysicsCreateJacobiansGroup))]
    public partial class CreateJacobiansSystem : SystemBase
    {
        protected internal override void OnUpdate()
        {
            var state = PhysicsStepState.For(World);
            // Collision events are raised here, from the contacts found this step and before
            // SolveAndIntegrateSystem runs. Unity Physics writes its collision events while it
            // solves contacts.
            if (state.Enabled) state.Simulation.RaiseCollisionEvents();
        }
    }

    /// <summary>Gravity, damping and the integration of each moving body's pose (its centre of mass and orientation).</summary>
    [UpdateInGroup(typeof(PhysicsSolveAndIntegrateGroup))]
    public partial class SolveAndIntegrateSystem : SystemBase
    {
        protected internal override void OnUpdate()
        {
            var state = PhysicsStepState.For(World);
            if (!state.Enabled) return;
            float dt = World.Time.DeltaTime;
            if (dt <= 0f) return;
            var em = EntityManager;
            // Each body is moved from its LocalTransform as it reads now, not from the motion data
            // stored in the world that BuildPhysicsWorld made, and the result is written straight
            // back to LocalTransform and PhysicsVelocity. Unity Physics integrates the built
            // world's motion data and copies it to the components in ExportPhysicsWorld.
            foreach (var e in state.DynamicEntities)
            {
                if (!em.Exists(e) || !em.HasComponent<PhysicsVelocity>(e) || !em.HasComponent<LocalTransform>(e)) continue;
                var vel = em.GetComponentData<PhysicsVelocity>(e);
                var mass = em.HasComponent<PhysicsMass>(e) ? em.GetComponentData<PhysicsMass>(e) : PhysicsMass.CreateKinematic(MassProperties.UnitSphere);
                float gravityFactor = em.HasComponent<PhysicsGravityFactor>(e) ? em.GetComponentData<PhysicsGravityFactor>(e).Value : 1f;
                if (mass.InverseMass > 0f) vel.Linear += state.Gravity * gravityFactor * dt;
                if (em.HasComponent<PhysicsDamping>(e))
                {
                    var d = em.GetComponentData<PhysicsDamping>(e);
                    vel.Linear *= math.clamp(1f - d.Linear * dt, 0f, 1f);
                    vel.Angular *= math.clamp(1f - d.Angular * dt, 0f, 1f);
                }

                var lt = em.GetComponentData<LocalTransform>(e);
                var worldFromMotion = math.mul(new RigidTransform(lt.Rotation, lt.Position), mass.Transform);
                var pos = worldFromMotion.pos;
                var rot = worldFromMotion.rot;
                Integrator.IntegratePosition(ref pos, vel.Linear, dt);
                Integrator.IntegrateOrientation(ref rot, vel.Angular, dt);
                var worldFromBody = math.mul(new RigidTransform(rot, pos), math.inverse(mass.Transform));
                lt.Position = worldFromBody.pos;
                lt.Rotation = math.normalize(worldFromBody.rot);
                em.SetComponentData(e, lt);
                em.SetComponentData(e, vel);
            }
        }
    }

    /// <summary>The bodies' components already hold the step's result; the world keeps the poses it was built with.</summary>
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    [UpdateAfter(typeof(PhysicsSimulationGroup))]
    public partial class ExportPhysicsWorld : SystemBase
    {
        protected internal override void OnUpdate() { }
    }
}
