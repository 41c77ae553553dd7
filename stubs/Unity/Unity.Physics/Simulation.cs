// Stand-in for Unity Physics (Simulation, contacts and events: ModifiableContactHeader/Point, CollisionEvent,
// TriggerEvent, IContactsJob, ICollisionEventsJob, ITriggerEventsJob and their Schedule calls): not the package.
// The narrow phase here is by bounding boxes: each overlapping pair (one body dynamic, filters agreeing) makes one
// contact, and a trigger or collision event where a material asks for it. There is no contact solver.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Unity.Physics
{
    [Flags]
    public enum JacobianFlags : byte
    {
        Disabled = 1 << 0,
        EnableMassFactors = 1 << 1,
        UserFlag0 = 1 << 2,
        UserFlag1 = 1 << 3,
        UserFlag2 = 1 << 4,
        EnableSurfaceVelocity = 1 << 5,
        EnableCollisionEvents = 1 << 6,
        IsTrigger = 1 << 7
    }

    public struct BodyIndexPair
    {
        public int BodyIndexA;
        public int BodyIndexB;
        public bool IsValid => BodyIndexA != -1 && BodyIndexB != -1;
    }

    public struct EntityPair
    {
        public Entity EntityA;
        public Entity EntityB;
    }

    public struct ColliderKeyPair
    {
        public ColliderKey ColliderKeyA;
        public ColliderKey ColliderKeyB;
    }

    public struct CustomTagsPair
    {
        public byte CustomTagsA;
        public byte CustomTagsB;
    }

    public struct ContactHeader
    {
        public BodyIndexPair BodyPair;
        public CustomTagsPair BodyCustomTags;
        public JacobianFlags JacobianFlags;
        public int NumContacts;
        public float3 Normal;
        public float CoefficientOfFriction;
        public float CoefficientOfRestitution;
        public ColliderKeyPair ColliderKeys;
        public EntityPair EntityPair;
    }

    public struct ContactPoint
    {
        public float3 Position;
        public float Distance;
    }

    public struct ModifiableContactHeader
    {
        internal ContactHeader ContactHeader;

        public Entity EntityA => ContactHeader.EntityPair.EntityA;
        public Entity EntityB => ContactHeader.EntityPair.EntityB;
        public int BodyIndexA => ContactHeader.BodyPair.BodyIndexA;
        public int BodyIndexB => ContactHeader.BodyPair.BodyIndexB;
        public BodyIndexPair BodyIndexPair => ContactHeader.BodyPair;
        public EntityPair EntityPair => ContactHeader.EntityPair;
        public CustomTagsPair BodyCustomTags => ContactHeader.BodyCustomTags;
        public ColliderKey ColliderKeyA => ContactHeader.ColliderKeys.ColliderKeyA;
        public ColliderKey ColliderKeyB => ContactHeader.ColliderKeys.ColliderKeyB;
        public int NumContacts => ContactHeader.NumContacts;
        public JacobianFlags JacobianFlags { get => ContactHeader.JacobianFlags; set => ContactHeader.JacobianFlags = value; }
        public float3 Normal { get => ContactHeader.Normal; set => ContactHeader.Normal = value; }
        public float CoefficientOfFriction { get => ContactHeader.CoefficientOfFriction; set => ContactHeader.CoefficientOfFriction = value; }
        public float CoefficientOfRestitution { get => ContactHeader.CoefficientOfRestitution; set => ContactHeader.CoefficientOfRestitution = value; }
    }

    public struct ModifiableContactPoint
    {
        internal ContactPoint ContactPoint;
        public int Index { get; internal set; }
        public float3 Position { get => ContactPoint.Position; set => ContactPoint.Position = value; }
        public float Distance { get => ContactPoint.Distance; set => ContactPoint.Distance = value; }
    }

    public struct CollisionEvent
    {
        internal EntityPair m_Entities;
        internal BodyIndexPair m_Bodies;
        internal ColliderKeyPair m_Keys;
        internal float3 m_Normal;
        internal float3 m_ContactPosition;
        internal float m_Impulse;

        public Entity EntityA => m_Entities.EntityA;
        public Entity EntityB => m_Entities.EntityB;
        public int BodyIndexA => m_Bodies.BodyIndexA;
        public int BodyIndexB => m_Bodies.BodyIndexB;
        public ColliderKey ColliderKeyA => m_Keys.ColliderKeyA;
        public ColliderKey ColliderKeyB => m_Keys.ColliderKeyB;
        public float3 Normal => m_Normal;

        public struct Details
        {
            public NativeArray<float3> EstimatedContactPointPositions;
            public float EstimatedImpulse;
            public float3 AverageContactPointPosition
            {
                get
                {
                    var s = float3.zero;
                    if (!EstimatedContactPointPositions.IsCreated || EstimatedContactPointPositions.Length == 0) return s;
                    for (int i = 0; i < EstimatedContactPointPositions.Length; i++) s += EstimatedContactPointPositions[i];
                    return s / EstimatedContactPointPositions.Length;
                }
            }
        }

        /// <summary>
        /// The world argument is ignored in this stub: the details hold one point, the position
        /// stored when the event was raised, and the impulse as stored, which RaiseCollisionEvents
        /// always sets to 0. The package instead estimates contact points from the world and
        /// reports the solver's impulse.
        /// </summary>
        public Details CalculateDetails(ref PhysicsWorld physicsWorld)
        {
            var points = new NativeArray<float3>(1, Allocator.Temp);
            points[0] = m_ContactPosition;
            return new Details { EstimatedContactPointPositions = points, EstimatedImpulse = m_Impulse };
        }
    }

    public struct TriggerEvent
    {
        internal EntityPair m_Entities;
        internal BodyIndexPair m_Bodies;
        internal ColliderKeyPair m_Keys;

        public Entity EntityA => m_Entities.EntityA;
        public Entity EntityB => m_Entities.EntityB;
        public int BodyIndexA => m_Bodies.BodyIndexA;
        public int BodyIndexB => m_Bodies.BodyIndexB;
        public ColliderKey ColliderKeyA => m_Keys.ColliderKeyA;
        public ColliderKey ColliderKeyB => m_Keys.ColliderKeyB;
    }

    public struct CollisionEvents : IEnumerable<CollisionEvent>
    {
        internal List<CollisionEvent> m_Events;
        public IEnumerator<CollisionEvent> GetEnumerator() => (m_Events ?? new List<CollisionEvent>()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct TriggerEvents : IEnumerable<TriggerEvent>
    {
        internal List<TriggerEvent> m_Events;
        public IEnumerator<TriggerEvent> GetEnumerator() => (m_Events ?? new List<TriggerEvent>()).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One step's narrow-phase results (contacts, events), kept for the jobs scheduled against it.</summary>
    public sealed class Simulation
    {
        static readonly List<Simulation> s_All = new List<Simulation> { null };
        internal static Simulation Get(int id) { lock (s_All) return id > 0 && id < s_All.Count ? s_All[id] : null; }
        internal readonly int Id;
        internal Simulation() { lock (s_All) { Id = s_All.Count; s_All.Add(this); } }

        internal readonly List<ModifiableContactHeader> Headers = new List<ModifiableContactHeader>();
        internal readonly List<ContactPoint[]> Points = new List<ContactPoint[]>();
        internal readonly List<CollisionEvent> Collisions = new List<CollisionEvent>();
        internal readonly List<TriggerEvent> Triggers = new List<TriggerEvent>();

        public SimulationType Type => SimulationType.UnityPhysics;
        public CollisionEvents CollisionEvents => new CollisionEvents { m_Events = Collisions };
        public TriggerEvents TriggerEvents => new TriggerEvents { m_Events = Triggers };

        internal void Clear() { Headers.Clear(); Points.Clear(); Collisions.Clear(); Triggers.Clear(); }

        /// <summary>Pairs by bounding boxes; one contact point at the centre of the overlap, normal along its thinnest axis (from A to B).</summary>
        internal void FindContacts(in PhysicsWorld world)
        {
            Clear();
            var bodies = world.Bodies;
            int n = world.NumBodies, nd = world.NumDynamicBodies;
            var aabbs = new Aabb[n];
            for (int i = 0; i < n; i++) aabbs[i] = bodies[i].CalculateAabb();
            for (int a = 0; a < nd; a++)
            {
                var ba = bodies[a];
                if (!ba.Collider.IsCreated) continue;
                for (int b = a + 1; b < n; b++)
                {
                    var bb = bodies[b];
                    if (!bb.Collider.IsCreated || ba.Entity == bb.Entity) continue;
                    if (!aabbs[a].Overlaps(aabbs[b])) continue;
                    ref var ca = ref ba.Collider.Value;
                    ref var cb = ref bb.Collider.Value;
                    if (!CollisionFilter.IsCollisionEnabled(ca.GetCollisionFilter(), cb.GetCollisionFilter())) continue;
                    var ma = ca.GetMaterial(ColliderKey.Empty);
                    var mb = cb.GetMaterial(ColliderKey.Empty);
                    var ra = ma.CollisionResponse; var rb = mb.CollisionResponse;
                    if (ra == CollisionResponsePolicy.None || rb == CollisionResponsePolicy.None) continue;

                    var pair = new BodyIndexPair { BodyIndexA = a, BodyIndexB = b };
                    var entities = new EntityPair { EntityA = ba.Entity, EntityB = bb.Entity };
                    var keys = new ColliderKeyPair { ColliderKeyA = LeafKey(ba, aabbs[b]), ColliderKeyB = LeafKey(bb, aabbs[a]) };
                    if (ra == CollisionResponsePolicy.RaiseTriggerEvents || rb == CollisionResponsePolicy.RaiseTriggerEvents)
                    {
                        Triggers.Add(new TriggerEvent { m_Entities = entities, m_Bodies = pair, m_Keys = keys });
                        continue;
                    }

                    var overlap = aabbs[a]; overlap.Intersect(aabbs[b]);
                    var depth = overlap.Extents;
                    int axis = depth.x <= depth.y && depth.x <= depth.z ? 0 : depth.y <= depth.z ? 1 : 2;
                    var normal = float3.zero;
                    normal[axis] = aabbs[b].Center[axis] >= aabbs[a].Center[axis] ? 1f : -1f;
                    var flags = (JacobianFlags)0;
                    if (ra == CollisionResponsePolicy.CollideRaiseCollisionEvents || rb == CollisionResponsePolicy.CollideRaiseCollisionEvents) flags |= JacobianFlags.EnableCollisionEvents;
                    Headers.Add(new ModifiableContactHeader
                    {
                        ContactHeader = new ContactHeader
                        {
                            BodyPair = pair, EntityPair = entities, ColliderKeys = keys, NumContacts = 1, Normal = normal, JacobianFlags = flags,
                            BodyCustomTags = new CustomTagsPair { CustomTagsA = ba.CustomTags, CustomTagsB = bb.CustomTags },
                            CoefficientOfFriction = Material.GetCombinedFriction(ma, mb),
                            CoefficientOfRestitution = Material.GetCombinedRestitution(ma, mb)
                        }
                    });
                    Points.Add(new[] { new ContactPoint { Position = overlap.Center, Distance = -depth[axis] } });
                }
            }
        }

        /// <summary>For a composite body, the key of its first leaf (child or triangle) whose bounds meet the other body's bounds.</summary>
        static unsafe ColliderKey LeafKey(in RigidBody body, Aabb other)
        {
            if (!body.Collider.IsCreated) return ColliderKey.Empty;
            return LeafKey((Collider*)body.Collider.GetUnsafePtr(), body.WorldFromBody, other, out var key) ? key : ColliderKey.Empty;
        }

        static unsafe bool LeafKey(Collider* c, RigidTransform worldFromCollider, Aabb other, out ColliderKey key)
        {
            key = ColliderKey.Empty;
            if (c->m_Type == ColliderType.Compound)
            {
                uint bits = c->NumColliderKeyBits - MaxChildBits(c);
                for (int i = 0; i < c->m_NumChildren; i++)
                {
                    var child = c->ChildrenPtr[i];
                    var t = math.mul(worldFromCollider, child.CompoundFromChild);
                    if (!child.Collider->CalculateAabb(t).Overlaps(other)) continue;
                    LeafKey(child.Collider, t, other, out key);
                    key.PushSubKey(bits, (uint)i);
                    return true;
                }
                return false;
            }
            if (c->m_Type == ColliderType.Mesh)
            {
                uint bits = c->NumColliderKeyBits;
                for (int i = 0; i < c->m_NumTriangles; i++)
                {
                    var tri = c->TrianglesPtr[i];
                    var aabb = Aabb.Empty;
                    aabb.Include(math.transform(worldFromCollider, c->VerticesPtr[tri.x]));
                    aabb.Include(math.transform(worldFromCollider, c->VerticesPtr[tri.y]));
                    aabb.Include(math.transform(worldFromCollider, c->VerticesPtr[tri.z]));
                    if (!aabb.Overlaps(other)) continue;
                    key.PushSubKey(bits, (uint)i);
                    return true;
                }
                return false;
            }
            return true;
        }

        static unsafe uint MaxChildBits(Collider* c)
        {
            uint m = 0;
            for (int i = 0; i < c->m_NumChildren; i++) m = math.max(m, c->ChildrenPtr[i].Collider->NumColliderKeyBits);
            return m;
        }

        /// <summary>Collision events of the contacts left enabled after the contact jobs ran.</summary>
        internal void RaiseCollisionEvents()
        {
            for (int i = 0; i < Headers.Count; i++)
            {
                var h = Headers[i];
                if ((h.JacobianFlags & JacobianFlags.Disabled) != 0 || (h.JacobianFlags & JacobianFlags.EnableCollisionEvents) == 0) continue;
                Collisions.Add(new CollisionEvent
                {
                    m_Entities = h.ContactHeader.EntityPair, m_Bodies = h.ContactHeader.BodyPair, m_Keys = h.ContactHeader.ColliderKeys,
                    m_Normal = h.Normal, m_ContactPosition = Points[i][0].Position, m_Impulse = 0f
                });
            }
        }
    }

    public interface IContactsJob
    {
        void Execute(ref ModifiableContactHeader header, ref ModifiableContactPoint contact);
    }

    public interface ICollisionEventsJob
    {
        void Execute(CollisionEvent collisionEvent);
    }

    public interface ITriggerEventsJob
    {
        void Execute(TriggerEvent triggerEvent);
    }

    /// <summary>Contact jobs run at once over the step's contacts, and their changes are kept.</summary>
    public static class IContactsJobExtensions
    {
        /// <summary>
        /// In this stub the job runs at once on the calling thread, after inputDeps is completed,
        /// and a default handle is returned. The world argument is ignored. Changes to headers and
        /// points are written back into the Simulation. The package instead schedules a job that
        /// depends on inputDeps.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, SimulationSingleton simulationSingleton, ref PhysicsWorld world, JobHandle inputDeps) where T : struct, IContactsJob
        {
            inputDeps.Complete();
            Run(ref jobData, simulationSingleton);
            return default;
        }

        static void Run<T>(ref T jobData, SimulationSingleton simulationSingleton) where T : struct, IContactsJob
        {
            var sim = simulationSingleton.Simulation;
            if (sim == null) return;
            for (int i = 0; i < sim.Headers.Count; i++)
            {
                var header = sim.Headers[i];
                var points = sim.Points[i];
                for (int p = 0; p < points.Length; p++)
                {
                    var cp = new ModifiableContactPoint { ContactPoint = points[p], Index = p };
                    jobData.Execute(ref header, ref cp);
                    points[p] = cp.ContactPoint;
                }
                sim.Headers[i] = header;
            }
        }
    }

    public static class ICollisionEventJobExtensions
    {
        /// <summary>
        /// In this stub Execute runs at once on the calling thread over a copy of the step's
        /// collision events, and a default handle is returned. The package schedules a job that
        /// depends on inputDeps.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, SimulationSingleton simulation, JobHandle inputDeps) where T : struct, ICollisionEventsJob
        {
            inputDeps.Complete();
            var sim = simulation.Simulation;
            if (sim != null) foreach (var e in sim.Collisions.ToArray()) jobData.Execute(e);
            return default;
        }

        public static void Run<T>(this T jobData, SimulationSingleton simulation) where T : struct, ICollisionEventsJob => Schedule(jobData, simulation, default).Complete();
    }

    public static class ITriggerEventJobExtensions
    {
        /// <summary>
        /// In this stub Execute runs at once on the calling thread over a copy of the step's
        /// trigger events, and a default handle is returned. The package schedules a job that
        /// depends on inputDeps.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, SimulationSingleton simulation, JobHandle inputDeps) where T : struct, ITriggerEventsJob
        {
            inputDeps.Complete();
            var sim = simulation.Simulation;
            if (sim != null) foreach (var e in sim.Triggers.ToArray()) jobData.Execute(e);
            return default;
        }

        public static void Run<T>(this T jobData, SimulationSingleton simulation) where T : struct, ITriggerEventsJob => Schedule(jobData, simulation, default).Complete();
    }
}
