/*
 * Builds a tube mesh for each wire, a straight or sagging line between two points, and shows it
 * through a hidden child object made for that wire, in edit mode as well as in play. The
 * serialized Wires list is the source of truth, and _wires holds the renderer objects for the wire
 * at the same index. AddWire and AddWires assign or match unique ids through AddOrRetrieveWire.
 * Only while the component is enabled and rendering do they build meshes with CreateWireMesh (one
 * job per wire in the batch case) and attach them through FillRendererData. Enabling assigns
 * missing ids and builds every wire, while disabling destroys every child object and mesh.
 */
using System.Collections.Generic;

using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;
using UnityEngine.Rendering;

using static Unity.Mathematics.math;

namespace Drasario.GCU3.Graphics
{
    [ExecuteInEditMode]
    public class GCU3WireRenderer : MonoBehaviour
    {
        /// <summary>
        /// The objects made for one wire. FreeWireRendererData destroys them together.
        /// </summary>
        public class WireRendererData
        {
            public GameObject wireObject = null;
            public MeshRenderer wireRenderer = null;
            public MeshFilter wireFilter = null;
            public Mesh mesh = null;
        }
        
        [System.Serializable]
        public struct Wire
        {
            /// <summary>
            /// World positions. Mesh vertices are stored relative to this transform's position.
            /// </summary>
            public Vector3 start, end;
            /// <summary>
            /// Scales the sag. The midpoint drops by hangingFactor * length / 4; for example, a 10
            /// m wire with factor 0.4 drops 1 m.
            /// </summary>
            public float hangingFactor;

            public int materialId;

            /// <summary>
            /// Stays -1 until the renderer assigns an id. After that it is the key used to find the
            /// wire in Wires.
            /// </summary>
            public int uniqueId;

            public Wire(Vector3 start, Vector3 end, int materialId, float hangingFactor = 0)
            {
                this.start = start;
                this.end = end;
                this.materialId = materialId;
                this.hangingFactor = hangingFactor;

                uniqueId = -1;
            }
        }

        /// <summary>
        /// The field order and types must match the three attributes (Position, Normal, TexCoord0)
        /// declared in AddWire and AddWires.
        /// </summary>
        public struct Vertex
        {
            public float3 position;
            public float3 normal;
            public float2 uv;
        };

        /// <summary>
        /// Vertices per ring. With 3, the cross-section is a triangle.
        /// </summary>
        public const int CIRCLE_DIV = 3;

        /// <summary>
        /// The segment count is ceil(length * this value); for example, 7.2 m at 1 gives 8
        /// segments.
        /// </summary>
        [SerializeField, Min(0.01f)] public float SubdivPerMeter = 1f;

        [SerializeField]
        public Material[] WireMaterials;
        [SerializeField]
        public List<Wire> Wires = new();
        
        private List<WireRendererData> _wires = new();
        private bool isCurrentlyRendering = false;
        /// <summary>
        /// Both flags must hold, or AddWire and AddWires skip building meshes.
        /// </summary>
        public bool IsCurrentlyEnabledAndRendering => isCurrentlyRendering && isActiveAndEnabled;


        //--------------------------------------------------------------------
        void EnableRenderer()
        {
            isCurrentlyRendering = true;
            
            Wires ??= new List<Wire>();
            // Filled with null placeholders below, so that AddWires can write each existing wire's
            // data at its index.
            _wires = new List<WireRendererData>(Wires.Count);
            // Runs before ids are assigned, so new ids start above the highest one already stored.
            // For example, ids {-1, 4, -1} give a count of 5, and the two -1 entries become 5 and
            // 6.
            SetupUniqueIdCount();

            for (int i = 0; i < Wires.Count; i++)
            {
                _wires.Add(null);
                if (Wires[i].uniqueId == -1)
                {
                    var unassigned = Wires[i];
                    unassigned.uniqueId = _uniqueIdCount++;
                    Wires[i] = unassigned;
                }
            }
            
            // Every wire now has an id, so each one is matched in place rather than appended.
            AddWires(Wires);
            SetupUniqueIdCount();
        }

        //--------------------------------------------------------------------
        void OnEnable()
        {
            EnableRenderer();
        }

        //--------------------------------------------------------------------
        void DisableRenderer()
        {
            // Destroys each entry's objects before removing it. The list is then dropped, and
            // FreeWireRendererData accepts a null list.
            while (_wires.Count > 0)
            {
                FreeWireRendererData(0);
                _wires.RemoveAt(0);
            }
            _wires.Clear();
            _wires = null;
            SetupUniqueIdCount();
            
            isCurrentlyRendering = false;
        }

        //--------------------------------------------------------------------
        void OnDisable()
        {
            DisableRenderer();
        }

        [SerializeField]
        [ReadOnly]
        private int _uniqueIdCount = 0;

        //--------------------------------------------------------------------
        void SetupUniqueIdCount()
        {
            // Starts at 0, so an empty list, or one where every id is -1, sets the count to 1.
            int maxUniqueId = 0;

            int wireCount = Wires.Count;
            for (int w = 0; w < wireCount; w++)
            {
                maxUniqueId = Mathf.Max(maxUniqueId, Wires[w].uniqueId);
            }

            _uniqueIdCount = maxUniqueId + 1;
        }

        /// <summary>
        /// Writes a ring of circleResolution vertices at each of segmentCount+1 points, plus two
        /// triangles per ring side between neighbouring rings. For 8 segments and 3 per ring, that
        /// is 27 vertices and 144 indices.
        /// </summary>
        public static void CreateWireMesh(ref Mesh.MeshData meshData, ref NativeArray<VertexAttributeDescriptor> attributes, Wire wire, int segmentCount, int circleResolution, Vector3 center)
        {
            // A zero length gives a segment count of 0, so the count is raised to 1 to keep both
            // buffers non-empty.
            segmentCount = math.max(segmentCount, 1);
            int vertexCount = (segmentCount + 1) * circleResolution;
            int indexCount = (segmentCount) * circleResolution * 6;

            meshData.SetVertexBufferParams(vertexCount, attributes);
            meshData.SetIndexBufferParams(indexCount, IndexFormat.UInt32);

            var verticesData = meshData.GetVertexData<Vertex>();
            var indicesData = meshData.GetIndexData<uint>();

            float hangingDistance = wire.hangingFactor * Vector3.Distance(wire.start, wire.end);

            var linePoints = new NativeArray<float3>(segmentCount + 1, Allocator.Temp);
            for (int lp = 0; lp <= segmentCount; lp++)
            {
                float t = (float)lp / segmentCount;
                // Subtracting center puts the points relative to the child object, which sits at
                // the renderer's position.
                Vector3 point = Vector3.Lerp(wire.start, wire.end, t) - center;
                // The factor is 0 at both ends and 0.25 at the midpoint, which gives the parabolic
                // sag.
                float extraHeightPoint = t * (1 - t);
                point.y -= extraHeightPoint * hangingDistance;
                linePoints[lp] = point;
            }

            for (int segmentId = 0; segmentId <= segmentCount; segmentId++)
            {
                // Clamped so the extra final ring reuses the frame of the last segment.
                int segIndex = math.min(segmentId, segmentCount - 1);
                float3 pos0 = linePoints[segIndex], pos1 = linePoints[segIndex + 1];

                float3 dir = math.normalize(pos1 - pos0);
                float3 right = math.normalize(math.cross(dir, math.up()));
                float3 up = math.normalize(math.cross(right, dir));

                // The final ring is placed at the wire's end point instead of the start of the
                // last segment.
                if (segmentId == segmentCount)
                    pos0 = pos1;

                for (int j = 0; j < circleResolution; j++)
                {
                    float fAngle = j * PI * 2 / circleResolution;
                    float cosAngle = Mathf.Cos(fAngle), sinAngle = Mathf.Sin(fAngle);
                    float3 circlePos = normalize(right * cosAngle + up * sinAngle);
                    int id = segmentId * circleResolution + j;

                    // Every vertex of a ring sits on the centre-line point. The ring direction is
                    // stored only in the normal.
                    verticesData[id] = new Vertex
                    {
                        position = pos0,
                        normal = circlePos,
                        uv = new float2(segmentId % 2, (float)j / (circleResolution - 1))
                    };

                    // The last ring has no ring after it, so it adds no indices. The range written
                    // is exactly indexCount.
                    if (segmentId != segmentCount)
                    {
                        uint v0 = (uint)id;
                        // The modulo wraps the last vertex of a ring back to its first.
                        uint v1 = (uint)(segmentId * circleResolution + (j + 1) % circleResolution);
                        uint v2 = (uint)((segmentId + 1) * circleResolution + j);
                        uint v3 = (uint)((segmentId + 1) * circleResolution + (j + 1) % circleResolution);

                        indicesData[id * 6] = v0;
                        indicesData[id * 6 + 1] = v2;
                        indicesData[id * 6 + 2] = v3;
                        indicesData[id * 6 + 3] = v0;
                        indicesData[id * 6 + 4] = v3;
                        indicesData[id * 6 + 5] = v1;
                    }
                }
            }

            meshData.subMeshCount = 1;
            // Bounds are not recalculated, because FillRendererData sets them from GetWireAABB.
            meshData.SetSubMesh(0, new SubMeshDescriptor(0, indicesData.Length), MeshUpdateFlags.DontValidateIndices
                | MeshUpdateFlags.DontRecalculateBounds);

            linePoints.Dispose();
        }

        /// <summary>
        /// Builds the box from offset corners around both end points, then lowers its bottom by
        /// hangingFactor * length. That is four times the mesh's largest sag.
        /// </summary>
        public static Bounds GetWireAABB(
            float3 start, float3 end,
            float radius, float hangingFactor)
        {
            // AABB from segment + offsets
            float3 aDir = math.normalize(end - start);
            float3 aPos = start;
            // Swaps the reference axis when the direction points almost straight up, so the cross
            // product does not collapse.
            float3 aRef = aDir.y >= 0.9999 ? math.right() : math.up();
            float3 aRight = math.normalize(math.cross(aDir, aRef)) * radius;
            float3 aUp = math.normalize(math.cross(aRight, aDir)) * radius;

            float3 a0 = aPos - aRight * radius - aUp * radius;
            float3 a1 = aPos - aRight * radius + aUp * radius;
            float3 a2 = aPos + aRight * radius - aUp * radius;
            float3 a3 = aPos + aRight * radius + aUp * radius;

            float3 bDir = math.normalize(start - end);
            float3 bPos = end;
            float3 bRef = bDir.y >= 0.9999 ? math.right() : math.up();
            float3 bRight = math.normalize(math.cross(bDir, bRef)) * radius;
            float3 bUp = math.normalize(math.cross(bRight, bDir)) * radius;

            float3 b0 = bPos - bRight * radius - bUp * radius;
            float3 b1 = bPos - bRight * radius + bUp * radius;
            float3 b2 = bPos + bRight * radius - bUp * radius;
            float3 b3 = bPos + bRight * radius + bUp * radius;

            float3 min = math.min(
                math.min(math.min(a0, a1), math.min(a2, a3)),
                math.min(math.min(b0, b1), math.min(b2, b3)));

            float3 max = math.max(
                math.max(math.max(a0, a1), math.max(a2, a3)),
                math.max(math.max(b0, b1), math.max(b2, b3)));

            min.y -= hangingFactor * math.distance(start, end);

            return new Bounds((min + max) * 0.5f, max - min);
        }

        //--------------------------------------------------------------------
        private int GetWireIndex(int uniqueId)
        {
            // An id of -1 is never assigned, so it returns -1 at once.
            if (Wires == null || Wires.Count == 0 || uniqueId == -1)
                return -1;

            int count = Wires.Count;
            for (int w = 0; w < count; w++)
            {
                if (Wires[w].uniqueId == uniqueId)
                    return w;
            }
            return -1;
        }

        private WireRendererData FillRendererData(Wire wire, Mesh mesh, Vector3 center)
        {
            var bounds = GetWireAABB(wire.start - center, wire.end - center, 1, wire.hangingFactor);
            mesh.bounds = bounds;

            var root = new GameObject("Wire_" + wire.uniqueId);
            // DontSave keeps the object out of saved scenes. It is rebuilt on enable.
            root.hideFlags = HideFlags.DontSave;
            // Passing false keeps the default zero local position, so the child sits at the parent
            // position that the vertices were offset by.
            root.transform.SetParent(transform, false);

            var meshRenderer = root.AddComponent<MeshRenderer>();
            meshRenderer.hideFlags = HideFlags.DontSave;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.staticShadowCaster = true;

            // An id past the end of the array falls back to material 0.
            int materialId = wire.materialId < WireMaterials.Length ? wire.materialId : 0;
            meshRenderer.sharedMaterial = WireMaterials[materialId];

            var meshFilter = root.AddComponent<MeshFilter>();
            meshFilter.hideFlags = HideFlags.DontSave;
            meshFilter.mesh = mesh;

            return new WireRendererData()
            {
                wireObject = root,
                wireRenderer = meshRenderer,
                wireFilter = meshFilter,
                mesh = mesh
            };
        }


        //--------------------------------------------------------------------
        public void RefreshWires()
        {
            // Frees each tracked entry, destroys any remaining children that have a MeshRenderer,
            // and then rebuilds. The entries remain in _wires and are overwritten in place,
            // because every wire is matched by id.
            int wireCount = Wires.Count;
            for (int w = 0; w < wireCount; w++)
                FreeWireRendererData(w);

            var childs = new List<GameObject>();
            foreach (Transform t in transform)
            {
                if (t.GetComponent<MeshRenderer>() != null)
                {
                    childs.Add(t.gameObject);
                }
            }

            if (childs.Count > 0)
            {
                wireCount = childs.Count;
                // Goes backwards so that RemoveAt does not shift the items still to visit.
                for (int i = wireCount - 1; i >= 0; i--)
                {
                    DestroyImmediate(childs[i]);
                    childs.RemoveAt(i);
                }
            }

            AddWires(Wires);
        }

        //--------------------------------------------------------------------
        public void RefreshMaterials()
        {
            // Relies on _wires and Wires being aligned by index. An empty material array gives a
            // null material.
            int wireCount = _wires.Count;
            for (int w = 0; w < wireCount; w++)
            {
                var data = _wires[w];
                int materialId = Wires[w].materialId < WireMaterials.Length ? Wires[w].materialId : 0;
                var material = WireMaterials.Length == 0 ? null : WireMaterials[materialId];
                data.wireRenderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Returns the index of a wire with the same id, after freeing its objects and overwriting
        /// its entry. Otherwise it appends the wire with a fresh id and returns -1. Either way, the
        /// caller's wire gets the final id through ref.
        /// </summary>
        private int AddOrRetrieveWire(ref Wire wire)
        {
            int index = -1;

            // A non-negative id with no match is treated as new, and its id is replaced.
            if (wire.uniqueId >= 0)
            {
                index = GetWireIndex(wire.uniqueId);
                if (index >= 0)
                {
                    FreeWireRendererData(index);
                    Wires[index] = wire;
                }
            }

            if (index == -1)
            {
                int id = _uniqueIdCount++;
                wire.uniqueId = id;
                Wires.Add(wire);
            }

            return index;
        }

        public void AddWires(List<Wire> wires)
        {
            // used to store the indexes that can be overriden (or -1 if no index available)
            int wiresCount = wires.Count;
            // Holds an index for each wire to overwrite, or -1 where the wire was appended.
            var indexesToOverride = new NativeArray<int>(wiresCount, Allocator.TempJob);

            // Pass 1: create unique id for each new wire
            for (int w = 0; w < wiresCount; w++)
            {
                var wire = wires[w];
                indexesToOverride[w] = AddOrRetrieveWire(ref wire);
                // Written back so the caller's list holds the assigned ids.
                wires[w] = wire;
            }

            // When not rendering, only the Wires list changes.
            if (!IsCurrentlyEnabledAndRendering)
            {
                indexesToOverride.Dispose();
                return;
            }

            // Allocates one writable mesh data per wire, matching the job index.
            var meshData = Mesh.AllocateWritableMeshData(wiresCount);

            var attributes = new NativeArray<VertexAttributeDescriptor>(3, Allocator.TempJob);
            {
                int i = 0;
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3);
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);
            }

            var jobs = new NativeArray<JobHandle>(wiresCount, Allocator.TempJob);
            for (int w = 0; w < wiresCount; w++)
            {
                var job = new GCU3WireCreationJob
                {
                    CircleResolution = CIRCLE_DIV,
                    SubdivPerMeter = SubdivPerMeter,
                    Wire = wires[w],
                    MeshData = meshData[w],
                    Attributes = attributes,
                    Center = transform.position
                };

                // Every job reads the same attributes array, which is only disposed after all jobs
                // complete.
                jobs[w] = job.Schedule();
            }
            JobHandle.CompleteAll(jobs);
            jobs.Dispose();

            var meshes = new Mesh[wiresCount];
            for (int m = 0; m < wiresCount; m++)
            {
                meshes[m] = new Mesh();
            }

            // Meshes are filled in order, so meshes[m] belongs to wires[m].
            Mesh.ApplyAndDisposeWritableMeshData(meshData, meshes,
                MeshUpdateFlags.DontValidateIndices
                | MeshUpdateFlags.DontNotifyMeshUsers
                | MeshUpdateFlags.DontRecalculateBounds);

            //fill internal mesh data
            for (int m = 0; m < wiresCount; m++)
            {
                var data = FillRendererData(wires[m], meshes[m], transform.position);
                // An appended wire's data is appended to _wires too, which keeps both lists
                // aligned.
                if (indexesToOverride[m] == -1)
                    _wires.Add(data);
                else
                    _wires[indexesToOverride[m]] = data;
            }
            attributes.Dispose();
            indexesToOverride.Dispose();
        }

        //--------------------------------------------------------------------
        public int AddWire(Wire wire)
        {
            int indexToOverride = AddOrRetrieveWire(ref wire);

            if (!IsCurrentlyEnabledAndRendering)
                return wire.uniqueId;

            var meshData = Mesh.AllocateWritableMeshData(1);

            // Temp is enough here because the mesh is built on this thread.
            var attributes = new NativeArray<VertexAttributeDescriptor>(3, Allocator.Temp);
            {
                int i = 0;
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3);
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3);
                attributes[i++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2);
            }

            var md = meshData[0];
            
            // The same segment formula that GCU3WireCreationJob uses.
            int segmentCount = (int)ceil(distance(wire.start, wire.end) * SubdivPerMeter);
            CreateWireMesh(ref md, ref attributes, wire, segmentCount, CIRCLE_DIV, transform.position);

            var mesh = new Mesh();
            Mesh.ApplyAndDisposeWritableMeshData(meshData, mesh,
                MeshUpdateFlags.DontValidateIndices
                | MeshUpdateFlags.DontNotifyMeshUsers
                | MeshUpdateFlags.DontRecalculateBounds);

            //fill internal mesh data
            var wireData = FillRendererData(wire, mesh, transform.position);

            attributes.Dispose();
            if (indexToOverride == -1)
                _wires.Add(wireData);
            else
                _wires[indexToOverride] = wireData;

            // The returned id is the handle for a later RemoveWire.
            return wire.uniqueId;
        }

        //--------------------------------------------------------------------
        public void RemoveWire(int uniqueId)
        {
            int index = -1;
            int wireCount = Wires.Count;
            // The first wire with a matching id is removed. An unknown id does nothing.
            for (int w = 0; w < wireCount; w++)
            {
                if (Wires[w].uniqueId == uniqueId)
                {
                    index = w;
                    break;
                }
            }
            
            if(index < 0)
                return;
            
            if (IsCurrentlyEnabledAndRendering)
            {
                // The renderer entry is removed only while rendering. Otherwise _wires may be
                // null.
                FreeWireRendererData(index);
                _wires.RemoveAt(index);
            }
            Wires.RemoveAt(index);
        }

        //--------------------------------------------------------------------
        public void FreeWireRendererData(int index)
        {
            // Also ignores null entries, such as the placeholders set by EnableRenderer. The entry
            // itself stays in _wires.
            if (_wires == null || index == -1 || index >= _wires.Count)
                return;

            var data = _wires[index];

            if (data == null)
                return;

            if (data.mesh != null)
            {
                DestroyImmediate(data.mesh); // must be DestroyImmediate
                // Each field is set to null, so a repeated call skips objects that are already
                // destroyed.
                data.mesh = null;
            }

            if (data.wireFilter != null)
            {
                DestroyImmediate(data.wireFilter);
                data.wireFilter = null;
            }

            if (data.wireRenderer != null)
            {
                DestroyImmediate(data.wireRenderer);
                data.wireRenderer = null;
            }

            if (data.wireObject != null)
            {
                DestroyImmediate(data.wireObject);
                data.wireObject = null;
            }
        }
    }

    /// <summary>
    /// Fills one wire's mesh data off the main thread, using the segment count for that wire's
    /// length. AddWires schedules one job per wire and waits for all of them.
    /// </summary>
    public struct GCU3WireCreationJob : IJob
    {
        [ReadOnly] public int CircleResolution;
        [ReadOnly] public float SubdivPerMeter;
        [ReadOnly] public GCU3WireRenderer.Wire Wire;
        [ReadOnly] public NativeArray<VertexAttributeDescriptor> Attributes;
        [ReadOnly] public float3 Center;

        /// <summary>
        /// Not marked read-only, because CreateWireMesh writes into it.
        /// </summary>
        public Mesh.MeshData MeshData;

        public void Execute()
        {
            int segmentCount = (int)ceil(distance(Wire.start, Wire.end) * SubdivPerMeter);
            GCU3WireRenderer.CreateWireMesh(ref MeshData, ref Attributes, Wire, segmentCount, CircleResolution, Center);
        }
    }
}
