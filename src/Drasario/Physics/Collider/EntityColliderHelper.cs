/*
 * Builds Unity Physics colliders in Burst jobs and turns them into entities through entity command
 * buffers. Both async creators follow the same steps. They allocate a one-element PhysicsCollider
 * array and schedule a collider job that fills slot 0. They poll its handle with Task.Yield until
 * it completes, then schedule EntityColliderGenerateComponentsJob on that handle to record the
 * entity into a command buffer. Finally they register that job with the buffer's system and
 * dispose the array after it. CreateEntitySimple builds one shape from a ColliderShapeInfo,
 * CreateEntityCompound builds one child per index of its parallel arrays and merges them with
 * CompoundCollider.Create, and CreateColliderBlobSimple builds the single shape synchronously
 * without creating an entity.
 */
using System;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using ShapeType = Unity.Physics.Authoring.ShapeType;

namespace Drasario.Physics.Collider
{
    public static class EntityColliderHelper
    {
        /// <summary>
        /// The returned task finishes once the components job has been scheduled, not once the
        /// entity exists; the entity only appears when the begin-simulation command buffer system
        /// plays back the buffer. The vertex and triangle arrays of collisionShapeInfo are read by
        /// the job but not disposed here, so the caller keeps ownership and must keep them alive
        /// until the collider job completes.
        /// </summary>
        public static async Task CreateEntitySimple<t_colliderInfoComponentData>(float3 position, quaternion rotation, float3 scale, int colliderId, ColliderShapeInfo collisionShapeInfo, Guid physicsExtraMaterialInfoGUID, JobHandle dependency = default) where t_colliderInfoComponentData : unmanaged, IComponentData, IColliderInfoComponentData
        {
            // Holds the job's single output; ClearMemory leaves Value as a default blob reference
            // until the job writes slot 0.
            NativeArray<PhysicsCollider> physicsCollider = new NativeArray<PhysicsCollider>(1, Allocator.TempJob, NativeArrayOptions.ClearMemory);

            GenerateColliderJob generateColliderJob = new GenerateColliderJob()
            {
                ShapeType = collisionShapeInfo.ShapeType,
                Center = collisionShapeInfo.Center,
                Orientation = collisionShapeInfo.Orientation,
                Size = collisionShapeInfo.Size,
                Radius = collisionShapeInfo.Radius,
                Height = collisionShapeInfo.Height,
                BevelRadius = collisionShapeInfo.BevelRadius,
                Vertices = collisionShapeInfo.Vertices,
                Triangles = collisionShapeInfo.Triangles,
                MaterialPhysics = collisionShapeInfo.GetMaterial(),
                CollisionFilter = collisionShapeInfo.GetCollisionFilter(),
                PhysicsCollider = physicsCollider,
            };
            // Chained after the caller's dependency, so the collider is only built once that work
            // is done.
            JobHandle generateColliderJobHandle = generateColliderJob.Schedule(dependency);

            // Polling the handle instead of calling Complete() keeps the calling thread from
            // blocking; each Task.Yield hands control back and the check runs again later.
            while (!generateColliderJobHandle.IsCompleted)
            {
                await Task.Yield();
            }

            // The buffer comes from the begin-simulation system, so its commands play back at the
            // start of a simulation group update; the compound path uses the fixed-step system
            // instead.
            BeginSimulationEntityCommandBufferSystem beginFixedStepSimulationEntityCommandBufferSystem = CommonDOTSManager.Instance.GetMainWorld().GetExistingSystemManaged<BeginSimulationEntityCommandBufferSystem>();
            EntityCommandBuffer entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();

            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            // The archetype holds only PhysicsWorldIndex and is passed to the components job with
            // the other data.
            EntityArchetype entityArchetype = entityManager.CreateArchetype(typeof(PhysicsWorldIndex));

            // The bool result is ignored, so an unknown GUID still continues with whatever value
            // the lookup assigns to the out parameter.
            SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.TryGetPhysicsMaterialExtraInfosBlob(physicsExtraMaterialInfoGUID, out PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob);

            EntityColliderGenerateComponentsJob<t_colliderInfoComponentData> entityColliderGenerateComponentsJob = new EntityColliderGenerateComponentsJob<t_colliderInfoComponentData>()
            {
                ColliderId = colliderId,
                Position = position,
                Rotation = rotation,
                Scale = scale,
                EntityArchetype = entityArchetype,
                PhysicsCollider = physicsCollider,
                PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob,
                EntityCommandBuffer = entityCommandBuffer,
            };

            // Scheduled on the collider job's handle, which has completed by now, so this job
            // reads the finished PhysicsCollider from slot 0.
            JobHandle enityColliderGenerateComponentsJobHandle = entityColliderGenerateComponentsJob.Schedule(generateColliderJobHandle);
            // Makes the command buffer system complete this job before it plays back the buffer
            // the job writes into.
            beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(enityColliderGenerateComponentsJobHandle);

            await Task.Yield();
            // The array is released only after the components job finishes, since that job still
            // reads it.
            physicsCollider.Dispose(enityColliderGenerateComponentsJobHandle);
        }

        /// <summary>
        /// Every array is indexed per child from 0 to shapeArray.Length - 1, so each must have at
        /// least that many elements; three shapes need three centers, three sizes, three rotations
        /// and so on. The method takes ownership of all thirteen input arrays and schedules their
        /// disposal, but the inner vertex and triangle arrays are not disposed here.
        /// </summary>
        public static async Task CreateEntityCompound<t_colliderInfoComponentData>(float3 position, quaternion rotation, float3 scale, int colliderId, NativeArray<ShapeType> shapeArray, NativeArray<float3> centerArray, NativeArray<quaternion> orientationArray, NativeArray<float3> sizeArray, NativeArray<float> radiusArray, NativeArray<float> heightArray, NativeArray<float> bevelRadiusArray, NativeArray<NativeArray<float3>> verticesArray, NativeArray<NativeArray<int3>> trianglesArray, NativeArray<Unity.Physics.Material> materialPhysicsArray, NativeArray<CollisionFilter> collisionFilterArray, NativeArray<float3> translationArray, NativeArray<quaternion> rotationArray, Guid physicsExtraMaterialInfoGUID) where t_colliderInfoComponentData : unmanaged, IComponentData, IColliderInfoComponentData
        {
            // Scratch space for the child instances, one per shape, which the job fills and then
            // merges.
            NativeArray<CompoundCollider.ColliderBlobInstance> compoundColliderArray = new NativeArray<CompoundCollider.ColliderBlobInstance>(shapeArray.Length, Allocator.TempJob, NativeArrayOptions.ClearMemory);
            NativeArray<PhysicsCollider> physicsCollider = new NativeArray<PhysicsCollider>(1, Allocator.TempJob, NativeArrayOptions.ClearMemory);

            GenerateCompoundColliderJob generateCompoundColliderJob = new GenerateCompoundColliderJob()
            {
                ShapeArray = shapeArray,
                CenterArray = centerArray,
                OrientationArray = orientationArray,
                SizeArray = sizeArray,
                RadiusArray = radiusArray,
                HeightArray = heightArray,
                BevelRadiusArray = bevelRadiusArray,
                VerticesArray = verticesArray,
                TrianglesArray = trianglesArray,
                MaterialPhysicsArray = materialPhysicsArray,
                CollisionFilterArray = collisionFilterArray,
                TranslationArray = translationArray,
                RotationArray = rotationArray,
                CompoundColliderArray = compoundColliderArray,
                PhysicsCollider = physicsCollider,
            };
            // Scheduled with no dependency, so the input arrays must already hold their final data
            // when this is called.
            JobHandle generateColliderJobHandle = generateCompoundColliderJob.Schedule();

            // Each disposal waits on the collider job, the last reader of these arrays; disposing
            // the outer vertex and triangle arrays leaves the NativeArrays they contain allocated.
            shapeArray.Dispose(generateColliderJobHandle);
            centerArray.Dispose(generateColliderJobHandle);
            orientationArray.Dispose(generateColliderJobHandle);
            sizeArray.Dispose(generateColliderJobHandle);
            radiusArray.Dispose(generateColliderJobHandle);
            heightArray.Dispose(generateColliderJobHandle);
            bevelRadiusArray.Dispose(generateColliderJobHandle);
            verticesArray.Dispose(generateColliderJobHandle);
            trianglesArray.Dispose(generateColliderJobHandle);
            materialPhysicsArray.Dispose(generateColliderJobHandle);
            collisionFilterArray.Dispose(generateColliderJobHandle);
            translationArray.Dispose(generateColliderJobHandle);
            rotationArray.Dispose(generateColliderJobHandle);

            // Released after the job, which has already built the compound from it and disposed
            // the child blobs it held.
            compoundColliderArray.Dispose(generateColliderJobHandle);

            while (!generateColliderJobHandle.IsCompleted)
            {
                await Task.Yield();
            }

            // The fixed-step begin system plays the buffer back at the start of a fixed-step
            // simulation update.
            BeginFixedStepSimulationEntityCommandBufferSystem beginFixedStepSimulationEntityCommandBufferSystem = CommonDOTSManager.Instance.GetMainWorld().GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
            EntityCommandBuffer entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();

            EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
            EntityArchetype entityArchetype = entityManager.CreateArchetype(typeof(PhysicsWorldIndex));

            SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.TryGetPhysicsMaterialExtraInfosBlob(physicsExtraMaterialInfoGUID, out PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob);

            EntityColliderGenerateComponentsJob<t_colliderInfoComponentData> entityColliderGenerateComponentsJob = new EntityColliderGenerateComponentsJob<t_colliderInfoComponentData>()
            {
                ColliderId = colliderId,
                Position = position,
                Rotation = rotation,
                Scale = scale,
                EntityArchetype = entityArchetype,
                PhysicsCollider = physicsCollider,
                PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob,
                EntityCommandBuffer = entityCommandBuffer,
            };

            JobHandle enityColliderGenerateComponentsJobHandle = entityColliderGenerateComponentsJob.Schedule(generateColliderJobHandle);
            beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(enityColliderGenerateComponentsJobHandle);

            // Unlike the simple path there is no yield before this, so disposal is scheduled right
            // after the components job.
            physicsCollider.Dispose(enityColliderGenerateComponentsJobHandle);
        }

        /// <summary>
        /// Runs on the calling thread and returns the blob directly; no entity or command buffer is
        /// involved, and the caller owns the returned blob reference.
        /// </summary>
        public static BlobAssetReference<Unity.Physics.Collider> CreateColliderBlobSimple(ColliderShapeInfo colliderShapeInfo)
        {
            return PhysicsShapeHelper.CreateShape(
                colliderShapeInfo.ShapeType,
                colliderShapeInfo.Center,
                colliderShapeInfo.Orientation,
                colliderShapeInfo.Size,
                colliderShapeInfo.Radius,
                colliderShapeInfo.Height,
                colliderShapeInfo.BevelRadius,
                colliderShapeInfo.Vertices,
                colliderShapeInfo.Triangles,
                colliderShapeInfo.GetMaterial(),
                colliderShapeInfo.GetCollisionFilter());
        }
    }

    /// <summary>
    /// Builds one collider blob from the shape parameters and writes it, wrapped in a
    /// PhysicsCollider, to slot 0 of the output array, which must hold at least one element.
    /// </summary>
    [BurstCompile]
    internal struct GenerateColliderJob : IJob
    {
        [ReadOnly] public ShapeType ShapeType;
        [ReadOnly] public float3 Center;
        [ReadOnly] public quaternion Orientation;
        [ReadOnly] public float3 Size;
        [ReadOnly] public float Radius;
        [ReadOnly] public float Height;
        [ReadOnly] public float BevelRadius;
        [ReadOnly] public NativeArray<float3> Vertices;
        [ReadOnly] public NativeArray<int3> Triangles;
        [ReadOnly] public Material MaterialPhysics;
        [ReadOnly] public CollisionFilter CollisionFilter;

        public NativeArray<PhysicsCollider> PhysicsCollider;

        public void Execute()
        {
            BlobAssetReference<Unity.Physics.Collider> blobAssetReference = PhysicsShapeHelper.CreateShape(
                ShapeType,
                Center,
                Orientation,
                Size,
                Radius,
                Height,
                BevelRadius,
                Vertices,
                Triangles,
                MaterialPhysics,
                CollisionFilter);

            PhysicsCollider physicsCollider = new PhysicsCollider() { Value = blobAssetReference };
            PhysicsCollider[0] = physicsCollider;
        }
    }

    /// <summary>
    /// For each index i, builds child collider i and places it in the compound with the transform
    /// made from RotationArray[i] and TranslationArray[i], then creates one compound collider and
    /// writes it to slot 0 of PhysicsCollider.
    /// </summary>
    [BurstCompile]
    internal struct GenerateCompoundColliderJob : IJob
    {
        [ReadOnly] public NativeArray<ShapeType> ShapeArray;
        [ReadOnly] public NativeArray<float3> CenterArray;
        [ReadOnly] public NativeArray<quaternion> OrientationArray;
        [ReadOnly] public NativeArray<float3> SizeArray;
        [ReadOnly] public NativeArray<float> RadiusArray;
        [ReadOnly] public NativeArray<float> HeightArray;
        [ReadOnly] public NativeArray<float> BevelRadiusArray;
        [ReadOnly] public NativeArray<NativeArray<float3>> VerticesArray;
        [ReadOnly] public NativeArray<NativeArray<int3>> TrianglesArray;
        [ReadOnly] public NativeArray<Material> MaterialPhysicsArray;
        [ReadOnly] public NativeArray<CollisionFilter> CollisionFilterArray;
        [ReadOnly] public NativeArray<float3> TranslationArray;
        [ReadOnly] public NativeArray<quaternion> RotationArray;

        public NativeArray<CompoundCollider.ColliderBlobInstance> CompoundColliderArray;
        public NativeArray<PhysicsCollider> PhysicsCollider;

        public void Execute()
        {
            int arrayCount = ShapeArray.Length;
            for (int i = 0; i < arrayCount; i++)
            {
                BlobAssetReference<Unity.Physics.Collider> blobAssetReference = PhysicsShapeHelper.CreateShape(
                    ShapeArray[i],
                    CenterArray[i],
                    OrientationArray[i],
                    SizeArray[i],
                    RadiusArray[i],
                    HeightArray[i],
                    BevelRadiusArray[i],
                    VerticesArray[i],
                    TrianglesArray[i],
                    MaterialPhysicsArray[i],
                    CollisionFilterArray[i]);
                // CompoundFromChild places the child inside the compound; rotation and translation
                // come from separate arrays at the same index.
                RigidTransform rigidTransform = new RigidTransform(RotationArray[i], TranslationArray[i]);
                CompoundCollider.ColliderBlobInstance compoundColliderPart = new CompoundCollider.ColliderBlobInstance
                {
                    Collider = blobAssetReference,
                    CompoundFromChild = rigidTransform
                };
                CompoundColliderArray[i] = compoundColliderPart;
            }

            BlobAssetReference<Unity.Physics.Collider> compoundCollider = Unity.Physics.CompoundCollider.Create(CompoundColliderArray);
            PhysicsCollider physicsCollider = new PhysicsCollider() { Value = compoundCollider };
            PhysicsCollider[0] = physicsCollider;

            // Runs only after Create, because Create reads the child blobs from
            // CompoundColliderArray; releasing them leaves only the compound blob in use.
            for (int i = 0; i < arrayCount; i++)
            {
                CompoundCollider.ColliderBlobInstance compoundColliderPart = CompoundColliderArray[i];
                compoundColliderPart.Collider.Dispose();
            }
        }
    }
}
