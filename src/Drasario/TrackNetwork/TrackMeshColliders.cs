/*
 * Builds Unity Physics mesh colliders for a track from its renderers' meshes. AddMeshCollider
 * sorts each sub-mesh into a CombineGroup by material name and a vertex cap, or gives each
 * sub-mesh its own group while streaming is active. MergeGroup or MergeGroupMultiThread then
 * combines one group into a single mesh, copies it into native buffers and schedules
 * CreateMeshColliderJob, which records entity creation into a BeginFixedStepSimulation command
 * buffer. Each scheduled collider gets a static, increasing ID, stored with its root block index
 * and job handle in _entityColliderRootBlockIndexList. UnloadRootBlockIndex later completes those
 * jobs and hands the IDs to MeshColliderCreationSystem for removal. OnCreate must run before any
 * merge, because it allocates that list and captures the track transform.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Dtd;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Drasario.Serialization;
using Drasario.TrackCommon;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Profiling;
using Unity.Profiling.LowLevel;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace Drasario.TrackNetwork
{
    public class TrackMeshColliders : TrackPartComponent
    {
        /// <summary>
        /// Burst job scheduled once per merged group. Execute only records commands into
        /// EntityCommandBuffer, so the collider entity exists only after the owning command buffer
        /// system plays them back. That is why callers register the handle with
        /// AddJobHandleForProducer.
        /// </summary>
        [BurstCompile]
        private struct CreateMeshColliderJob : IJob
        {
            /// <summary>
            /// The job only reads these vertices. Callers free this array and Triangles through
            /// Dispose(jobHandle), which runs once the job has finished.
            /// </summary>
            [ReadOnly] public NativeArray<float3> Vertices;
            /// <summary>
            /// Each int3 is one triangle of indices into Vertices, flattened across all sub-meshes
            /// by AppendMeshPropertiesToNativeBuffers.
            /// </summary>
            [ReadOnly] public NativeArray<int3> Triangles;
            [ReadOnly] public Unity.Physics.Material MaterialPhysics;
            [ReadOnly] public CollisionFilter CollisionFilter;

            [ReadOnly] public LocalToWorld LocalToWorld;
            [ReadOnly] public LocalTransform LocalTransform;
            [ReadOnly] public int RootBlockIndex;
            /// <summary>
            /// The same value is kept in EntityColliderRootBlockIndex.ColliderID, which
            /// UnloadRootBlockIndex passes to MeshColliderCreationSystem. The
            /// TrackMeshColliderComponentData written below carries the value on the entity.
            /// </summary>
            [ReadOnly] public uint NewColliderID;
            [ReadOnly] public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;

            /// <summary>
            /// Callers build this archetype with PhysicsWorldIndex only, and the remaining
            /// components are added one by one below.
            /// </summary>
            [ReadOnly] public EntityArchetype EntityArchetype;
            public EntityCommandBuffer EntityCommandBuffer;

            public void Execute()
            {
                // Create a new collider entity
                var newColliderEntity = EntityCommandBuffer.CreateEntity(EntityArchetype);
                EntityCommandBuffer.AddComponent(newColliderEntity, LocalToWorld);
                EntityCommandBuffer.AddComponent(newColliderEntity, LocalTransform);

                TrackMeshColliderComponentData colliderData = new TrackMeshColliderComponentData()
                {
                    ColliderID = NewColliderID
                };
                EntityCommandBuffer.AddComponent(newColliderEntity, colliderData);

                // Create the physics collider for the mesh data
                BlobAssetReference<Unity.Physics.Collider> meshColliderAssetReference = Unity.Physics.MeshCollider.Create(
                    Vertices,
                    Triangles,
                    CollisionFilter,
                    MaterialPhysics);

                // Add the physics collider to the entity
                var physicsCollider = new PhysicsCollider() { Value = meshColliderAssetReference };
                EntityCommandBuffer.AddComponent(newColliderEntity, physicsCollider);

                // Add the physics extra info to the entity
                var physicsMaterialExtraInfosComponentData = new PhysicsMaterialExtraInfosComponentData();
                // The blob passed in stays default when the caller's
                // TryGetPhysicsMaterialExtraInfosBlob lookup found nothing.
                physicsMaterialExtraInfosComponentData.Init(PhysicsMaterialExtraInfosBlob);
                EntityCommandBuffer.AddComponent(newColliderEntity, physicsMaterialExtraInfosComponentData);
            }
        }

        /// <summary>
        /// One bookkeeping entry per scheduled collider, tying its ID and creation job to the root
        /// block it was built for. Create builds with RootBlockIndex -1, and an entry holding -1 is
        /// matched only by UnloadRootBlockIndex(-1), which matches everything.
        /// </summary>
        public struct EntityColliderRootBlockIndex : IResetable
        {
            public int RootBlockIndex;
            public JobHandle CollisionCreationJobHandle;
            public uint ColliderID;

            /// <summary>
            /// Puts the entry back to no block (-1), a default job handle and ID 0.
            /// </summary>
            public void Reset()
            {
                RootBlockIndex = -1;
                CollisionCreationJobHandle = default;
                ColliderID = 0;
            }

            public override string ToString()
            {
                return $"Block {RootBlockIndex}, ColID {ColliderID}";
            }
        }

        /// <summary>
        /// Returns whatever LayerMask.NameToLayer gives for the layer named Water, which is -1 when
        /// no such layer exists. The lookup runs again on every read.
        /// </summary>
        public static int WaterLayerMask
        {
            get { return LayerMask.NameToLayer("Water"); }
        }
        /// <summary>
        /// Static, so IDs are shared across every TrackMeshColliders instance and this class never
        /// resets them. Each scheduled collider job takes the current value and then increments it
        /// by one.
        /// </summary>
        private static uint CurrentColliderID = 0;

        [DtdSerializeField]
        private bool _debugMeshColliders = false;

        /// <summary>
        /// Filled by AddMeshCollider. The index passed to MergeGroup and MergeGroupMultiThread is a
        /// position in this list, so the list must not be cleared between adding and merging.
        /// </summary>
        private List<CombineGroup> _mergeGroups = new List<CombineGroup>();
        /// <summary>
        /// This scratch list, _meshCombine and _mergedMeshData are shared by every MergeGroup call,
        /// so two MergeGroup calls must not overlap. MergeGroupMultiThread creates its own
        /// instances instead.
        /// </summary>
        private List<CombineGroup> _subGroups = new List<CombineGroup>();
        private MeshCombineUtility _meshCombine = new MeshCombineUtility();
        private MeshData _mergedMeshData = new MeshData();

        /// <summary>
        /// Holds one entry per scheduled collider. It is allocated Persistent in OnCreate and
        /// disposed in OnDestroy.
        /// </summary>
        private NativeList<EntityColliderRootBlockIndex> _entityColliderRootBlockIndexList;

        /// <summary>
        /// Both transforms are captured once in OnCreate and copied into every collider job. Moving
        /// the track afterwards therefore changes no collider, whether it was built before or after
        /// the move.
        /// </summary>
        private LocalToWorld _localToWorld = new LocalToWorld();
        private LocalTransform _localTransform = new LocalTransform();

        /// <summary>
        /// Cache from material name to extra-info GUID. Only MergeGroup reads and fills it, while
        /// MergeGroupMultiThread asks the singleton every time.
        /// </summary>
        Dictionary<string, Guid> _physicsMaterialExtraInfosColNameFilterDictionnary = new Dictionary<string, Guid>();

        public bool DebugMeshColliders
        {
            get { return _debugMeshColliders; }
            set { _debugMeshColliders = value; }
        }

        public int MergeGroupCount
        {
            get { return _mergeGroups.Count; }
        }

        protected override void OnCreate()
        {
            base.OnCreate();

            _localToWorld.Value = _track.Transform.localToWorldMatrix;

            _localTransform.Position = _track.Transform.position;
            _localTransform.Rotation = _track.Transform.rotation;
            // Scale is forced to 1, while the matrix in _localToWorld keeps whatever scale the
            // transform has.
            _localTransform.Scale = 1;

            // The initial capacity is 256 entries, and the NativeList grows past that as needed.
            _entityColliderRootBlockIndexList = new NativeList<EntityColliderRootBlockIndex>(256, Allocator.Persistent);

            _physicsMaterialExtraInfosColNameFilterDictionnary = new Dictionary<string, Guid>();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Queues every collider for destruction before the list is disposed. If no DOTS main
            // world exists at this point, the entries are simply dropped with the list.
            UnloadRootBlockIndex(-1);
            _entityColliderRootBlockIndexList.Dispose();
            _mergedMeshData.Dispose();
            _mergedMeshData = null;

            _physicsMaterialExtraInfosColNameFilterDictionnary = null;
        }

        public void Clear()
        {
            // Drops only the group references. Create calls this after all its jobs report
            // completion.
            _mergeGroups.Clear();
            _subGroups.Clear();
        }

        /// <summary>
        /// Creates one MeshCombineData per sub-mesh and pairs sub-mesh i with materials[i], or with
        /// null when the array is missing or too short. With streaming inactive, the first existing
        /// group that CanMerge accepts receives it. Otherwise, or when no group accepts, a new
        /// pooled group is created, so with streaming every sub-mesh ends up alone in its group.
        /// </summary>
        public void AddMeshCollider(MeshRendererData meshRenderer)
        {
            MeshData meshData = meshRenderer.MeshData;
            UnityEngine.Material[] materials = meshRenderer.Materials;

            for (int i = 0; i < meshData.subMeshes.Length; i++)
            {
                CombineGroup targetGroup = null;
                UnityEngine.Material material = (materials != null && i < materials.Length)
                    ? materials[i]
                    : null;

                MeshCombineData meshCombineData = FrameObjectPool<MeshCombineData, Track>.New(true);
                meshCombineData.data = meshData;
                meshCombineData.transform = meshRenderer.LocalToWorld;
                meshCombineData.subMeshIndex = i;

                if (!_track.Streaming.Active)
                {
                    for (int j = 0; j < _mergeGroups.Count; j++)
                    {
                        CombineGroup g = _mergeGroups[j];
                        if (CanMerge(g, meshCombineData, material))
                        {
                            targetGroup = g;
                            break;
                        }
                    }
                }

                if (targetGroup == null)
                {
                    targetGroup = FrameObjectPool<CombineGroup, Track>.New(true);
                    // A new group takes its material from its first sub-mesh, and later CanMerge
                    // calls compare against group.MaterialName.
                    targetGroup.Material = material;
                    _mergeGroups.Add(targetGroup);
                }

                targetGroup.AddInstance(meshCombineData);
            }
        }

        // Return true whether the material is the same and if we do not exceed the maximum vertex count
        public bool CanMerge(CombineGroup group, MeshCombineData combine, UnityEngine.Material material)
        {
            // Example: a group at 5000 vertices rejects a sub-mesh whose mesh has 500 vertices
            // (5500 > 5461) and accepts one with 461 (exactly 5461). The count added is the whole
            // mesh's vertexCount, not that of the single sub-mesh.
            const int MaxVertexByCombine = 5461;
            if (group.VertexCount + combine.data.vertexCount > MaxVertexByCombine)
                return false;

            // A null material compares as string.Empty against the group's MaterialName.
            string mat = material != null ? material.name : string.Empty;
            if (mat != group.MaterialName)
                return false;

            return true;
        }

        /// <summary>
        /// Coroutine. When streaming is inactive, it schedules one collider job per group with root
        /// block -1, polls once per frame until every handle reports completion, then clears the
        /// groups. With streaming active it schedules nothing and leaves the groups in place.
        /// </summary>
        public IEnumerator Create()
        {
            if (!Application.isPlaying && !DebugMeshColliders)
            {
                yield return null;
            }

            if (!Track.Streaming.Active)
            {
                List<JobHandle> jobHandles = new List<JobHandle>();
                for (int i = 0; i < _mergeGroups.Count; i++)
                {
                    JobHandle jobHandle = MergeGroup(i, -1);
                    jobHandles.Add(jobHandle);
                }

                bool jobHandlesCompleted = false;
                // The loop yields at least once, even when every job has already finished.
                // IsCompleted only polls and does not call Complete on the handle.
                while (!jobHandlesCompleted)
                {
                    jobHandlesCompleted = true;
                    for (int i = 0; i < jobHandles.Count; i++)
                    {
                        JobHandle jobHandle = jobHandles[i];
                        if (!jobHandle.IsCompleted)
                        {
                            jobHandlesCompleted = false;
                            break;
                        }
                    }

                    yield return null;
                }

                Clear();
            }
        }

        /// <summary>
        /// Splits one group's merge across threads. PreCombine runs here, CombineGroups runs as a
        /// TaskTree task, and the Ended callback does PostCombine plus the same collider scheduling
        /// as MergeGroup. It never touches _subGroups, _meshCombine or _mergedMeshData. It returns
        /// nothing, so the job handle is reachable only through _entityColliderRootBlockIndexList.
        /// </summary>
        public void MergeGroupMultiThread(TaskTree tasks, int index, int rootBlockIndex)
        {
            // The material is captured here, but a null material is only reported in Ended, after
            // the combine work has already run.
            UnityEngine.Material material = _mergeGroups[index].Material;
            List<CombineGroup> group = new List<CombineGroup>();
            group.Add(_mergeGroups[index]);
            MeshCombineUtility meshCombine = new MeshCombineUtility();
            meshCombine.IgnoreTangents = true;
            meshCombine.UsePool = _track.Streaming.Active;
            MeshData meshData = new MeshData();
            meshCombine.PreCombine<Track>(meshData, group);
            tasks.Add(() => meshCombine.CombineGroups(meshData, group))
                .Ended += () =>
                {
                    meshCombine.PostCombine<Track>(meshData, group);

                    if (material != null)
                    {
                        PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob = default;

                        var vertices = new NativeArray<float3>(meshData.vertexCount, Allocator.TempJob);
                        var triangles = new NativeArray<int3>(meshData.ComputeTrianglesCount(), Allocator.TempJob);
                        AppendMeshPropertiesToNativeBuffers(meshData, ref vertices, ref triangles);
                        // The mesh can be disposed right away because the native buffers now hold
                        // their own copy of its data.
                        meshData.Dispose();

                        var ecbSystem = CommonDOTSManager.Instance.GetMainWorld().GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
                        var newEntityCommandBuffer = ecbSystem.CreateCommandBuffer();

                        EntityColliderRootBlockIndex newEntityColliderRootBlockIndex = default;
                        newEntityColliderRootBlockIndex.RootBlockIndex = rootBlockIndex;
                        newEntityColliderRootBlockIndex.ColliderID = CurrentColliderID;

                        string materialName = material.name;
                        PhysicsMaterialTemplate materialTemplateFaceB = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetMaterialTemplateByColNames(materialName);
                        Unity.Physics.Material materialPhysics = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetPhysicsMaterial(materialTemplateFaceB);
                        CollisionFilter collisionFilter = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetCollisionFilter(materialTemplateFaceB);

                        Guid physicsMaterialExtraInfosGuid = SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.GetPhysicsMaterialExtraInfos(materialName, true).GUID;
                        PhysicsMaterialExtraInfosTemplate physicsMaterialExtraInfosTemplate = SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.GetPhysicsMaterialExtraInfosTemplate(physicsMaterialExtraInfosGuid);
                        // The return value is ignored, so the blob stays default when no blob
                        // exists for that GUID.
                        SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.TryGetPhysicsMaterialExtraInfosBlob(physicsMaterialExtraInfosTemplate.GUID, out physicsMaterialExtraInfosBlob);

                        EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
                        EntityArchetype entityArchetype = entityManager.CreateArchetype(
                            typeof(PhysicsWorldIndex)
                        );

                        var createMeshColliderJob = new CreateMeshColliderJob
                        {
                            Vertices = vertices,
                            Triangles = triangles,

                            MaterialPhysics = materialPhysics,
                            CollisionFilter = collisionFilter,

                            LocalToWorld = _localToWorld,
                            LocalTransform = _localTransform,
                            RootBlockIndex = rootBlockIndex,
                            NewColliderID = CurrentColliderID,
                            PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob,
                            EntityCommandBuffer = newEntityCommandBuffer,

                            EntityArchetype = entityArchetype,
                        };

                        // A fresh JobHandle carries no dependency, so the job can start as soon as
                        // the scheduler picks it up.
                        JobHandle dependency = new JobHandle();
                        JobHandle jobHandle = createMeshColliderJob.Schedule(dependency);
                        newEntityColliderRootBlockIndex.CollisionCreationJobHandle = jobHandle;

                        // The ID is incremented only after it was written into both the job and
                        // the list entry, so the two always agree.
                        CurrentColliderID++;

                        // Makes the command buffer system wait for this job before it plays back
                        // the buffer the job records into.
                        ecbSystem.AddJobHandleForProducer(jobHandle);

                        _entityColliderRootBlockIndexList.Add(in newEntityColliderRootBlockIndex);

                        // Freeing the buffers is scheduled to run after the job. The handles these
                        // calls return are not kept here, unlike in MergeGroup.
                        vertices.Dispose(jobHandle);
                        triangles.Dispose(jobHandle);
                    }
                    else
                    {
                        Drasario.Common.Logger.LogError(this.GetType().Name, "material is null for a meshData");
                    }
                };
        }

        /// <summary>
        /// Main-thread variant. It combines group index synchronously, copies the result into
        /// TempJob buffers and schedules the collider job. The returned handle is the buffer
        /// disposal chained after that job, so waiting on it covers both collider recording and
        /// freeing. A null material returns a default handle and creates nothing, not even an ID.
        /// </summary>
        public JobHandle MergeGroup(int index, int rootBlockIndex)
        {
            if (_mergeGroups[index].Material == null)
                return default;

            using (var e0 = new ProfilerMarker($"TrackMeshColliders.MergeGroup_{index}(Root#{rootBlockIndex})").Auto())
            {
                _subGroups.Clear();
                _subGroups.Add(_mergeGroups[index]);

                _meshCombine.IgnoreTangents = true;
                _meshCombine.UsePool = _track.Streaming.Active;

                // _mergedMeshData is disposed both before and after use, so it holds no mesh data
                // between calls.
                _mergedMeshData.Dispose();

                using (var e1 = new ProfilerMarker("Combine").Auto())
                    _meshCombine.Combine<Track>(_mergedMeshData, _subGroups);

                var vertices = new NativeArray<float3>(_mergedMeshData.vertexCount, Allocator.TempJob);
                var triangles = new NativeArray<int3>(_mergedMeshData.ComputeTrianglesCount(), Allocator.TempJob);

                AppendMeshPropertiesToNativeBuffers(_mergedMeshData, ref vertices, ref triangles);

                _mergedMeshData.Dispose();

                var ecbSystem = CommonDOTSManager.Instance.GetMainWorld().GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
                var newEntityCommandBuffer = ecbSystem.CreateCommandBuffer();

                EntityColliderRootBlockIndex newEntityColliderRootBlockIndex = default;
                newEntityColliderRootBlockIndex.RootBlockIndex = rootBlockIndex;
                newEntityColliderRootBlockIndex.ColliderID = CurrentColliderID;

                string materialName = _mergeGroups[index].Material.name;
                PhysicsMaterialTemplate materialTemplateFaceB = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetMaterialTemplateByColNames(materialName);
                Unity.Physics.Material materialPhysics = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetPhysicsMaterial(materialTemplateFaceB);
                CollisionFilter collisionFilter = SingletonScriptableObject<PhysicsMaterialTemplateSingleton>.Instance.GetCollisionFilter(materialTemplateFaceB);

                // Only the first group using a material name asks the singleton for the GUID, and
                // later groups read it from the cache.
                if (!_physicsMaterialExtraInfosColNameFilterDictionnary.TryGetValue(materialName, out Guid physicsMaterialExtraInfosGuid))
                {
                    physicsMaterialExtraInfosGuid = SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.GetPhysicsMaterialExtraInfos(materialName, true).GUID;
                    _physicsMaterialExtraInfosColNameFilterDictionnary.Add(materialName, physicsMaterialExtraInfosGuid);
                }

                PhysicsMaterialExtraInfosBlob physicsMaterialExtraInfosBlob = default;
                // The result is ignored, so the blob stays default when the lookup fails.
                SingletonScriptableObject<PhysicsMaterialExtraInfosSingleton>.Instance.TryGetPhysicsMaterialExtraInfosBlob(physicsMaterialExtraInfosGuid,
                    out physicsMaterialExtraInfosBlob);

                EntityManager entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;
                EntityArchetype entityArchetype = entityManager.CreateArchetype(
                    typeof(PhysicsWorldIndex)
                );

                var createMeshColliderJob = new CreateMeshColliderJob
                {
                    Vertices = vertices,
                    Triangles = triangles,

                    MaterialPhysics = materialPhysics,
                    CollisionFilter = collisionFilter,

                    LocalToWorld = _localToWorld,
                    LocalTransform = _localTransform,
                    RootBlockIndex = rootBlockIndex,
                    NewColliderID = CurrentColliderID,
                    PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosBlob,
                    EntityCommandBuffer = newEntityCommandBuffer,

                    EntityArchetype = entityArchetype,
                };

                JobHandle dependency = new JobHandle();
                JobHandle jobHandle = createMeshColliderJob.Schedule(dependency);
                newEntityColliderRootBlockIndex.CollisionCreationJobHandle = jobHandle;

                CurrentColliderID++;

                ecbSystem.AddJobHandleForProducer(jobHandle);

                _entityColliderRootBlockIndexList.Add(in newEntityColliderRootBlockIndex);

                // Each Dispose is chained onto the previous handle, so the returned handle
                // finishes only after the job and both frees.
                jobHandle = vertices.Dispose(jobHandle);
                jobHandle = triangles.Dispose(jobHandle);

                return jobHandle;
            }
        }

        /// <summary>
        /// Passing -1 matches every entry. The loop walks backward so RemoveAt never shifts an
        /// entry it has not visited yet. Each job is completed before its ID is queued, so the
        /// entity commands are recorded first. Without a DOTS main world nothing is removed and all
        /// entries stay in the list.
        /// </summary>
        public void UnloadRootBlockIndex(int rootBlockIndex)
        {
            if (CommonDOTSManager.HasInstance && CommonDOTSManager.Instance.GetMainWorld() != null)
            {
                var meshColliderCreationSystem = CommonDOTSManager.Instance.GetMainWorld().GetOrCreateSystemManaged<MeshColliderCreationSystem>();

                for (int i = _entityColliderRootBlockIndexList.Length - 1; i >= 0; i--)
                {
                    var cur = _entityColliderRootBlockIndexList[i];
                    if (rootBlockIndex == -1 || cur.RootBlockIndex == rootBlockIndex)
                    {
                        cur.CollisionCreationJobHandle.Complete();

                        meshColliderCreationSystem.AddColliderIdToDestroy(cur.ColliderID);

                        _entityColliderRootBlockIndexList.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Copies vertexCount positions, then flattens every sub-mesh's index list into int3
        /// triangles in sub-mesh order. Indices are not offset, because all sub-meshes index the
        /// same vertex array. Example: sub-meshes of 6 and 3 indices fill triangles[0] and [1] from
        /// sub-mesh 0 and triangles[2] from sub-mesh 1. Indices left over beyond a multiple of 3
        /// are skipped.
        /// </summary>
        private void AppendMeshPropertiesToNativeBuffers(MeshData meshData, ref NativeArray<float3> vertices,
            ref NativeArray<int3> triangles)
        {
            if (meshData == null)
            {
                Drasario.Common.Logger.LogError(this.GetType().Name, "Mesh is null");
                return;
            }

            // Each array is filled only if it was allocated, and it must be at least vertexCount
            // long, or the total triangle count for the triangle array.
            if (vertices.IsCreated)
            {
                int vc = meshData.vertexCount;
                for (int i = 0; i < vc; i++)
                {
                    vertices[i] = meshData.vertices[i];
                }
            }

            if (triangles.IsCreated)
            {
                int3 tris = new int3();

                int idx = 0;
                int ml = meshData.subMeshes.Length;
                for (int i = 0; i < ml; i++)
                {
                    int sm = meshData.subMeshes[i].Length / 3;
                    for (int j = 0; j < sm; j++)
                    {
                        int st = j * 3;

                        var subMeshes = meshData.subMeshes;
                        tris.x = subMeshes[i][st];
                        tris.y = subMeshes[i][st + 1];
                        tris.z = subMeshes[i][st + 2];
                        triangles[idx] = tris;

                        idx++;
                    }
                }
            }
        }
    }
}
