/*
 * Two Burst-compiled jobs that create and remove collider entities through an EntityCommandBuffer,
 * generic over a component type implementing IColliderInfoComponentData that carries a collider
 * id. The generate job builds one static body entity from a position, rotation, scale and a
 * prebuilt PhysicsCollider, and tags it with the id through Init. The destruction job scans chunks
 * of entities holding that component and queues destruction for those whose ID appears in a list
 * of ids. Both jobs only record commands, so entities appear or vanish when the buffer is played
 * back.
 */
using Drasario.Common;
using Drasario.Physics.DOTS;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.Physics.Collider
{
    /// <summary>
    /// Records the creation of one collider entity; nothing exists in the world until the command
    /// buffer is played back.
    /// </summary>
    [BurstCompile]
    public struct EntityColliderGenerateComponentsJob<t_colliderInfoComponentData> : IJob
        where t_colliderInfoComponentData : unmanaged, IComponentData, IColliderInfoComponentData
    {
        [ReadOnly]
        public int ColliderId;

        [ReadOnly]
        public float3 Position;

        [ReadOnly]
        public quaternion Rotation;

        [ReadOnly]
        public float3 Scale;

        [ReadOnly]
        public EntityArchetype EntityArchetype;

        /// <summary>
        /// Only element 0 is attached to the created entity.
        /// </summary>
        [ReadOnly]
        public NativeArray<PhysicsCollider> PhysicsCollider;

        [ReadOnly]
        public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;

        public EntityCommandBuffer EntityCommandBuffer;

        public void Execute()
        {
            // The returned entity is a deferred placeholder that is usable only inside this
            // command buffer until playback.
            Entity createdEntity = EntityCommandBuffer.CreateEntity(EntityArchetype);

            // Scale is fixed at 1 here; any non-uniform Scale goes into PostTransformMatrix below
            // instead.
            var localTransform = LocalTransform.FromPositionRotationScale(Position, Rotation, 1f);
            EntityCommandBuffer.AddComponent(createdEntity, localTransform);

            // LocalToWorld is built from rotation and position only, with scale left out, matching
            // the LocalTransform above.
            var localToWorld = new LocalToWorld();
            Matrix4x4 matrix4x4 = new Matrix4x4();
            matrix4x4.SetRotation(Rotation);
            matrix4x4.SetPosition(Position);
            localToWorld.Value = matrix4x4;
            EntityCommandBuffer.AddComponent(createdEntity, localToWorld);

            // A PostTransformMatrix is added only when Scale is not (1,1,1), e.g. (1,1,1) gives 0
            // and adds nothing, while (2,1,1) gives 1.
            if (math.lengthsq(Scale - new float3(1f)) > 0f)
            {
                float4x4 scale4x4 = float4x4.Scale(Scale);
                var postTransformMatrix = new PostTransformMatrix()
                {
                    Value = scale4x4
                };
                EntityCommandBuffer.AddComponent(createdEntity, postTransformMatrix);
            }
            {
                // Marks the body as static: not dynamic and with infinite mass.
                EntityCommandBuffer.AddComponent(createdEntity, new Unity.Physics.Authoring.PhysicsBodyAuthoringData { IsDynamic = false, Mass = float.PositiveInfinity, OverrideDefaultMassDistribution = false, CustomMassDistribution = default });
                EntityCommandBuffer.AddComponent(createdEntity, PhysicsCollider[0]);

                // Extra material info is attached only when a valid blob was supplied.
                if (PhysicsMaterialExtraInfosBlob.IsValid())
                {
                    PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = new PhysicsMaterialExtraInfosComponentData();
                    physicsMaterialExtraInfosComponentData.Init(PhysicsMaterialExtraInfosBlob);
                    EntityCommandBuffer.AddComponent(createdEntity, physicsMaterialExtraInfosComponentData);
                }

                // The id stored here is what the destruction job compares against.
                t_colliderInfoComponentData colliderInfo = new t_colliderInfoComponentData();
                colliderInfo.Init(ColliderId);
                EntityCommandBuffer.AddComponent(createdEntity, colliderInfo);
            }
        }
    }

    /// <summary>
    /// Queues destruction of every entity whose collider component ID matches one of the given ids.
    /// </summary>
    [BurstCompile]
    public struct EntityColliderDestructionComponentsJob<t_colliderInfoComponentData> : IJobChunk
        where t_colliderInfoComponentData : unmanaged, IComponentData, IColliderInfoComponentData
    {
        [ReadOnly]
        public ComponentTypeHandle<t_colliderInfoComponentData> ColliderSpawnerComponentDataTypeRO;

        [ReadOnly]
        public EntityTypeHandle EntityTypeHandleRO;

        [ReadOnly]
        public NativeArray<int> EntityColliderIdToDestroy;        

        public EntityCommandBuffer EntityCommandBuffer;

        public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
        {
            var colliderSpawnerComponentDatas = chunk.GetNativeArray(ref ColliderSpawnerComponentDataTypeRO);
            var entities = chunk.GetNativeArray(EntityTypeHandleRO);
            int count = EntityColliderIdToDestroy.Length;

            // The enumerator visits only enabled entities when useEnabledMask is set, otherwise
            // every entity in the chunk.
            var enumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
            while (enumerator.NextEntityIndex(out var i))
            {
                // Each entity is checked against the whole id list with no early exit, so the cost
                // is entities × ids, and an id listed twice queues two destroy commands for the
                // same entity.
                for (int colliderIndex = 0; colliderIndex < count; colliderIndex++)
                {
                    var colliderIdToDestroy = EntityColliderIdToDestroy[colliderIndex];
                    if (colliderSpawnerComponentDatas[i].ID == colliderIdToDestroy)
                    {
                        EntityCommandBuffer.DestroyEntity(entities[i]);
                    }
                }
            }
        }
    }
}
