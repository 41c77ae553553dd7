// Tests of the Unity Entities stand-in (stubs/Unity/Unity.Entities): storage, queries, jobs, command
// buffers, blobs and system updates, each on a world of its own (no default world is touched).
using System;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace Drasario.Tests.Entities
{
    public struct TPos : IComponentData { public float3 V; }
    public struct TVel : IComponentData { public float3 V; }
    public struct TTag : IComponentData { }
    public struct TEnabled : IComponentData, IEnableableComponent { public int X; }
    public struct TElem : IBufferElementData { public int V; }
    public struct TShared : ISharedComponentData, IEquatable<TShared>
    {
        public int G;
        public bool Equals(TShared o) => G == o.G;
        public override int GetHashCode() => G;
    }
    public struct TCounter : IComponentData { public int Frames; }
    public struct TParentRef : IComponentData { public Entity Value; }
    public struct TBlobRoot { public int A; public BlobArray<float> Arr; public BlobString Name; public BlobPtr<int> P; public BlobArray<BlobArray<int>> Nested; }

    public partial struct TMoveJob : IJobEntity
    {
        public float Dt;
        void Execute(ref TPos p, in TVel v) { p.V += v.V * Dt; }
    }

    public readonly partial struct TAspect : IAspect
    {
        readonly RefRW<TPos> _pos;
        [Optional] readonly RefRO<TVel> _vel;
        public float3 P { get => _pos.ValueRO.V; set => _pos.ValueRW.V = value; }
        public bool HasVel => _vel.IsValid;
    }

    public partial struct TAspectJob : IJobEntity
    {
        public void Execute(TAspect a) { a.P = a.P + new float3(0, a.HasVel ? 100 : 1, 0); }
    }

    public struct TChunkJob : IJobChunk
    {
        public ComponentTypeHandle<TPos> PosH;
        public void Execute(in ArchetypeChunk chunk, int i, bool useMask, in v128 mask)
        {
            var ps = chunk.GetNativeArray(ref PosH);
            var en = new ChunkEntityEnumerator(useMask, mask, chunk.Count);
            while (en.NextEntityIndex(out int k)) { var p = ps[k]; p.V.z += 1; ps[k] = p; }
        }
    }

    [DisableAutoCreation]
    public partial struct TJobSystem : ISystem
    {
        public void OnCreate(ref SystemState state) { state.EntityManager.CreateSingleton(new TCounter()); }
        public void OnUpdate(ref SystemState state)
        {
            SystemAPI.GetSingletonRW<TCounter>().ValueRW.Frames++;
            new TMoveJob { Dt = 2 }.ScheduleParallel();
            new TAspectJob().Run();
        }
    }

    [DisableAutoCreation]
    public partial class TLambdaSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            float k = 10;
            Entities.WithAll<TTag>().ForEach((Entity e, ref TPos p, in TEnabled en) => { p.V.x += k + en.X; }).ScheduleParallel();
        }
    }

    public class EntitiesStandInTests
    {
        [Fact]
        public void Components_and_buffers_survive_archetype_changes()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var e = em.CreateEntity(typeof(TPos));
            em.AddComponentData(e, new TEnabled { X = 5 });
            em.AddBuffer<TElem>(e).Add(new TElem { V = 7 });
            em.AddComponent<TTag>(e);
            Assert.Equal(7, em.GetBuffer<TElem>(e)[0].V);
            Assert.Equal(5, em.GetComponentData<TEnabled>(e).X);
            em.RemoveComponent<TTag>(e);
            Assert.False(em.HasComponent<TTag>(e));
            em.DestroyEntity(e);
            Assert.False(em.Exists(e));
        }

        [Fact]
        public void Queries_filter_disabled_components_and_shared_values()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var a = em.CreateEntity(typeof(TEnabled));
            em.CreateEntity(typeof(TEnabled));
            var q = em.CreateEntityQuery(typeof(TEnabled));
            em.SetComponentEnabled<TEnabled>(a, false);
            Assert.Equal(1, q.CalculateEntityCount());
            for (int i = 0; i < 5; i++)
            {
                var s = em.CreateEntity(typeof(TPos));
                em.AddSharedComponentManaged(s, new TShared { G = i % 2 });
            }
            var qs = em.CreateEntityQuery(typeof(TPos), typeof(TShared));
            qs.SetSharedComponentFilterManaged(new TShared { G = 1 });
            Assert.Equal(2, qs.CalculateEntityCount());
        }

        [Fact]
        public void Lookups_and_chunk_arrays_write_through()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var e = em.CreateEntity(typeof(TPos));
            var lookup = em.GetComponentLookup<TPos>();
            lookup[e] = new TPos { V = new float3(3, 3, 3) };
            Assert.Equal(3f, em.GetComponentData<TPos>(e).V.x);
            var job = new TChunkJob { PosH = em.GetComponentTypeHandle<TPos>(false) };
            job.ScheduleParallel(em.CreateEntityQuery(typeof(TPos)), default).Complete();
            Assert.Equal(4f, em.GetComponentData<TPos>(e).V.z);
        }

        [Fact]
        public void Systems_run_jobs_aspects_and_lambdas()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var moving = em.CreateEntity(typeof(TPos), typeof(TVel));
            em.SetComponentData(moving, new TVel { V = new float3(1, 0, 0) });
            var still = em.CreateEntity(typeof(TPos), typeof(TTag));
            em.AddComponentData(still, new TEnabled { X = 5 });

            var sys = w.CreateSystem<TJobSystem>();
            sys.Update(w.Unmanaged);
            Assert.Equal(2f, em.GetComponentData<TPos>(moving).V.x);
            Assert.Equal(100f, em.GetComponentData<TPos>(moving).V.y);
            Assert.Equal(1f, em.GetComponentData<TPos>(still).V.y);
            Assert.Equal(1, em.CreateEntityQuery(typeof(TCounter)).GetSingleton<TCounter>().Frames);

            var lambda = w.CreateSystemManaged<TLambdaSystem>();
            lambda.Update();
            Assert.Equal(15f, em.GetComponentData<TPos>(still).V.x);
        }

        [Fact]
        public void Command_buffers_play_back_in_order_and_fix_up_created_entities()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var old = em.CreateEntity(typeof(TPos));
            var ecb = new EntityCommandBuffer(Allocator.Temp);
            var created = ecb.CreateEntity();
            ecb.AddComponent(created, new TPos { V = new float3(9, 9, 9) });
            ecb.AddBuffer<TElem>(created).Add(new TElem { V = 42 });
            var other = ecb.CreateEntity();
            ecb.AddComponent(other, new TParentRef { Value = created });
            ecb.DestroyEntity(old);
            ecb.Playback(em);
            ecb.Dispose();
            Assert.False(em.Exists(old));
            var target = em.CreateEntityQuery(typeof(TParentRef)).GetSingleton<TParentRef>().Value;
            Assert.Equal(9f, em.GetComponentData<TPos>(target).V.x);
            Assert.Equal(42, em.GetBuffer<TElem>(target)[0].V);

            var counter = em.CreateEntity(typeof(TCounter));
            var ecb2 = new EntityCommandBuffer(Allocator.Temp);
            var pw = ecb2.AsParallelWriter();
            pw.SetComponent(5, counter, new TCounter { Frames = 5 });
            pw.SetComponent(1, counter, new TCounter { Frames = 1 });
            ecb2.Playback(em);
            ecb2.Dispose();
            Assert.Equal(5, em.GetComponentData<TCounter>(counter).Frames);
        }

        [Fact]
        public void Blob_builder_lays_out_arrays_strings_and_pointers()
        {
            var bb = new BlobBuilder(Allocator.Temp);
            ref var root = ref bb.ConstructRoot<TBlobRoot>();
            root.A = 11;
            var arr = bb.Allocate(ref root.Arr, 3);
            arr[0] = 1; arr[1] = 2; arr[2] = 3;
            bb.AllocateString(ref root.Name, "hello");
            bb.Allocate(ref root.P) = 77;
            var outer = bb.Allocate(ref root.Nested, 2);
            var inner = bb.Allocate(ref outer[1], 2);
            inner[1] = 55;
            var blob = bb.CreateBlobAssetReference<TBlobRoot>(Allocator.Persistent);
            bb.Dispose();
            Assert.Equal(11, blob.Value.A);
            Assert.Equal(3f, blob.Value.Arr[2]);
            Assert.Equal("hello", blob.Value.Name.ToString());
            Assert.Equal(77, blob.Value.P.Value);
            Assert.Equal(55, blob.Value.Nested[1][1]);
            Assert.Equal(0, blob.Value.Nested[0].Length);
            blob.Dispose();
            Assert.False(blob.IsCreated);
        }

        [Fact]
        public void Transform_system_computes_local_to_world()
        {
            using var w = new World("t");
            var em = w.EntityManager;
            var e = em.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld));
            em.SetComponentData(e, LocalTransform.FromPosition(new float3(1, 2, 3)));
            w.CreateSystemManaged<LocalToWorldSystem>().Update();
            Assert.Equal(2f, em.GetComponentData<LocalToWorld>(e).Position.y);
        }
    }
}
