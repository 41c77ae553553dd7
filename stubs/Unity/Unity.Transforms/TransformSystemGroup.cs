// Stand-in for Unity Entities (Unity.Transforms systems): not the package; the group and the system that
// compute LocalToWorld from LocalTransform, Parent and PostTransformMatrix each frame.
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(TransformSystemGroup))]
    public partial class LocalToWorldSystem : SystemBase
    {
        EntityQuery _query;

        protected internal override void OnCreate()
        {
            _query = GetEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<LocalTransform>(), ComponentType.ReadWrite<LocalToWorld>() },
                None = new[] { ComponentType.ReadOnly<Static>() },
            });
        }

        protected internal override void OnUpdate()
        {
            var em = EntityManager;
            var done = new Dictionary<Entity, float4x4>();
            var entities = _query.ToEntityArray(Allocator.Temp);
            for (int i = 0; i < entities.Length; i++) Compute(em, entities[i], done, 0);
            entities.Dispose();
        }

        static float4x4 Compute(EntityManager em, Entity e, Dictionary<Entity, float4x4> done, int depth)
        {
            if (done.TryGetValue(e, out var m)) return m;
            if (!em.HasComponent<LocalTransform>(e))
            {
                m = em.HasComponent<LocalToWorld>(e) ? em.GetComponentData<LocalToWorld>(e).Value : float4x4.identity;
                done[e] = m;
                return m;
            }
            m = em.GetComponentData<LocalTransform>(e).ToMatrix();
            if (em.HasComponent<PostTransformMatrix>(e)) m = math.mul(m, em.GetComponentData<PostTransformMatrix>(e).Value);
            // Past 64 levels of nesting the climb stops, and that ancestor is treated as a root;
            // the package follows parents to any depth.
            if (depth < 64 && em.HasComponent<Parent>(e))
            {
                var p = em.GetComponentData<Parent>(e).Value;
                if (em.Exists(p)) m = math.mul(Compute(em, p, done, depth + 1), m);
            }
            done[e] = m;
            if (em.HasComponent<LocalToWorld>(e)) em.SetComponentData(e, new LocalToWorld { Value = m });
            return m;
        }
    }
}
