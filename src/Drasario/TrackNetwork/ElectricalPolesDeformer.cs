using System.Collections;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.RoadGraph;
using UnityEngine;
using System.Threading.Tasks;

namespace Drasario.TrackNetwork
{
    public class ElectricalPolesDeformer : PivotDeformer
    {
        private static readonly string ElectricalPoleName = "ElectricalPole";
        private static readonly string ElectricalPoleName0 = "ElectricalPole_0";
        private static readonly string ElectricalPoleName1 = "ElectricalPole_1";

        public class Pole : IResetable
        {
            public static readonly int CableCount = 8;
            public Vector3[] CablePositions = new Vector3[CableCount];
            public BlockModel[] CableModels = new BlockModel[CableCount];
            public ElectricalPoleCache[] Cache = new ElectricalPoleCache[CableCount];

            public virtual void Reset()
            {
                for (var i = 0; i < CableModels.Length; i++)
                {
                    CableModels[i] = null;
                }
            }
        }

        public class ElectricalPoleCache
        {
            public MeshData MeshData;
            public Mesh Mesh;
            public Material[] Materials;
            public List<int> Indexs = new List<int>();
            public List<Vector3> Positions = new List<Vector3>();
        }

        private Dictionary<Block, List<Pole>>[] _poles;

        Dictionary<GameObject, ElectricalPoleCache> _cache;
        ObjectPool<Pole> _polesPool;

        public override void Create(Track track)
        {
            base.Create(track);
            _cache      = new Dictionary<GameObject, ElectricalPoleCache>();
            _polesPool  = new ObjectPool<Pole>(256);

            _poles      = new Dictionary<Block, List<Pole>>[2];
            _poles[0]   = new Dictionary<Block, List<Pole>>(track.Blocks.Count);
            _poles[1]   = new Dictionary<Block, List<Pole>>(track.Blocks.Count);
            
            Block.PreUninstallEvent += ClearPoles;
            Block.PreDeformEvent += ClearPoles;
        }

        public override void Destroy()
        {
            base.Destroy();
            Block.PreUninstallEvent -= ClearPoles;
            Block.PreDeformEvent -= ClearPoles;
        }

        public void ClearPoles(Block block, DeformContext context)
        {
            ClearPoles(GetPoles(block, DeformLocation.Left));
            ClearPoles(GetPoles(block, DeformLocation.Right));
        }
        public void ClearPoles(List<Pole> poles)
        {
            for (var i = 0; i < poles.Count; i++)
            {
                _polesPool.Store(poles[i]);
            }
            poles.Clear();
        }

        List<Pole> GetPoles(Block block)
        {
            return GetPoles(block, Location);
        }

        List<Pole> GetPoles(Block block, DeformLocation location, int capacity = 4)
        {
            var idx = location == DeformLocation.Left ? 0 : 1;
            var dictionary = _poles[idx];
            if (!dictionary.TryGetValue(block, out var poles))
            {
                poles = new List<Pole>(capacity);
                dictionary.Add(block, poles);
            }

            return poles;
        }

        public Pole GetPole(Block block, int poleIndex, DeformLocation location)
        {
            var poles = GetPoles(block, location);

            var needed = poleIndex + 1;
            var count = poles.Count;

            if (needed > count)
            {
                for (int i = 0; i < needed - count; i++)
                {
                    poles.Add(_polesPool.New());
                }
            }

            return poles[poleIndex];
        }

        public Pole GetPole(int index)
        {
            return GetPole(Block, index, Location);
        }

        public override bool TryAdd(BlockModel model, Track track, ref bool addModel, bool isBridgeOrTunnel)
        {
            if (Part != DeformPart.RoadSide)
            {
                return false;
            }
            if (Location == DeformLocation.LeftRight)
            {
                return false;
            }

            if (model.IsLocatorChild && model.Name.Contains(ElectricalPoleName))
            {
                addModel = true;
            }
            return false;
        }

        int GetIndex(string name)
        {
            int index = -1;
            var un = name.LastIndexOf("_");
            int.TryParse(name.Substring(un+1), out index);
            return index;
        }

        int GetPoleIndex(string name)
        {
            if (name == ElectricalPoleName0) return 0; // Optimized version for the default prefab
            if (name == ElectricalPoleName1) return 1;
            return GetIndex(name);
        }

        public override async void Deform(BlockModel model, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            var bankName = model.BankName;
            if (string.IsNullOrEmpty(bankName))
            {
                return;
            }

            var source = model.GameObject;
            ElectricalPoleCache cache;

            if (!_cache.TryGetValue(source, out cache))
            {
                var transform = source.transform;

                var environment = Block.Track.Environment;
                ElectricalPole electricalPole = null;
                if (environment != null)
                {
                    electricalPole = environment.FindElectricalPole(transform.root.gameObject);
                }
                if (electricalPole == null)
                {
                    _cache.Add(source, null);
                    return;
                }

                cache = new ElectricalPoleCache();
                var _task = CreateCable(electricalPole.CableRadius, electricalPole.CableGravity, electricalPole.CableUvTileOffset,
                    1.0f, 3, 15);

                cache.Materials = new [] {electricalPole.CableMaterial};

                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i);
                    var index = GetIndex(child.gameObject.name);
                    cache.Positions.Add(child.localPosition);
                    cache.Indexs.Add(index);
                }


                cache.MeshData = await _task;

#if UNITY_EDITOR
                if (Application.isPlaying && Context.UseInstancing)
#endif
                {
                    cache.Mesh = new Mesh();
                    cache.MeshData.ToMesh(cache.Mesh);
                }

                _cache[source] = cache;
                // Resumed after this deform linked its cables; Block and Location may be another block's now.
                return;
            }
            else if (cache == null)
            {
                return;
            }

            model.Locator.DisableLandmarkVisibility = true;

            var pole   = GetPole(GetPoleIndex(bankName));
            var matrix = Matrix4x4.TRS(position, rotation, scale);
            for (int i = 0; i < cache.Positions.Count; i++)
            {
                var index = cache.Indexs[i];
                pole.CablePositions[index] = matrix.MultiplyPoint(cache.Positions[i]) + Block.Transform.position;
                pole.CableModels[index] = model;
                pole.Cache[index] = cache;
            }
        }

        public override IEnumerator Deform(bool fastMode, TrackStreamingElapsedTime streamingElapsedTime)
        {
            if (!Dynamic)
            {
                yield break;
            }

            if (Part != DeformPart.RoadSide)
            {
                yield break;
            }
            if (Location == DeformLocation.LeftRight)
            {
                yield break;
            }


            var poles = GetPoles(Block);
            poles.Clear();
            yield return base.Deform(fastMode, streamingElapsedTime);

            {
                if (poles.Count == 0) yield break;
                if (Location == DeformLocation.Left)
                {
                    poles.Reverse();
                }

                var previousBlock = Block.GetPreviousBlock();
                if (previousBlock != null)
                {
                    var previousPoles = GetPoles(previousBlock);
                    if (previousPoles.Count != 0)
                    {
                        TryCreateCables(poles[0], previousPoles[previousPoles.Count - 1]);
                    }
                }

                var nextBlock = Block.GetNextBlock();
                if (nextBlock != null)
                {
                    var nextPoles = GetPoles(nextBlock);
                    if (nextPoles.Count != 0)
                    {
                        TryCreateCables(poles[poles.Count - 1], nextPoles[0]);
                    }
                }

                for (int i = 0; i < poles.Count - 1; i++)
                {
                    TryCreateCables(poles[i], poles[i + 1]);
                }
            }
        }

        private void TryCreateCables(Pole pole1, Pole pole2)
        {
            for (var i = 0; i < pole1.CablePositions.Length; i++)
            {
                if (pole1.CableModels[i] != null
                    && pole2.CableModels[i] != null)
                {
                    CreateCable(pole1.CableModels[i], pole1.Cache[i],
                                pole1.CablePositions[i], pole2.CablePositions[i]);
                }
            }
        }

        private void CreateCable(BlockModel model, ElectricalPoleCache cache, Vector3 va, Vector3 vb)
        {
            var distance = vb - va;
            var magnitude = distance.magnitude;
            if (magnitude < Mathf.Epsilon)
            {
                // same position, skipping
                return;
            }
            model.NotMergeable = false;

            var instance = CreateInstance(model);
            var data = FrameObjectPool<MeshRendererData, Track>.New();
            data.Materials = cache.Materials;
#if UNITY_EDITOR
            if (Application.isPlaying && Context.UseInstancing)
#endif
            {
                data.Mesh = cache.Mesh;
            }
#if UNITY_EDITOR
            else
            {
                data.MeshData = cache.MeshData;
            }
#endif

            Vector3 scale = new Vector3(1, 1, magnitude);
            data.LocalToWorld = Matrix4x4.TRS(va - Block.Transform.position, Quaternion.LookRotation(distance / magnitude, Vector3.up), scale);

            instance.DisabledLightmapping = true;
            instance.MeshRendererData = data;
        }


        public async Task<MeshData> CreateCable(float radius, float gravity, Vector4 uvTileOffset, float length = 1, int radialSegments = 3, int heightSegments = 15)
        {
            return await Task.Run(() =>
            {
                var numVertices = (radialSegments + 1) * (heightSegments + 1);
                var numTriangles = radialSegments * heightSegments * 6;
                var vertices = new Unity.Collections.NativeArray<Vector3>(numVertices, Unity.Collections.Allocator.Persistent);
                var normals = new Unity.Collections.NativeArray<Vector3>(numVertices, Unity.Collections.Allocator.Persistent);
                var uv = new Unity.Collections.NativeArray<Vector2>(numVertices, Unity.Collections.Allocator.Persistent);
                var triangles = new int [numTriangles];
                var meshData = new MeshData();
                meshData.vertexCount = numVertices;
                meshData.vertices = vertices;
                meshData.uv = uv;
                meshData.normals = normals;
                meshData.subMeshes = new Unity.Collections.NativeArray<Unity.Collections.NativeArray<int>>(1, Unity.Collections.Allocator.Persistent);
                meshData.subMeshes[0] = new Unity.Collections.NativeArray<int>(numTriangles, Unity.Collections.Allocator.Persistent);

                int idx = 0;
                for (int i = 0; i < heightSegments - 1; i++)
                {
                    for (int j = 0; j < radialSegments; j++)
                    {
                        int topRightVertice    = j + i * (radialSegments + 1);
                        int topLeftVertice     = j + 1 + i * (radialSegments + 1);
                        int bottomRightVertice = j + (i + 1) * (radialSegments + 1);
                        int bottomLeftVertice  = j + 1 + (i + 1) * (radialSegments + 1);

                        triangles[idx++] = topRightVertice;
                        triangles[idx++] = topLeftVertice;
                        triangles[idx++] = bottomRightVertice;

                        triangles[idx++] = topLeftVertice;
                        triangles[idx++] = bottomLeftVertice;
                        triangles[idx++] = bottomRightVertice;
                    }
                }
                meshData.subMeshes[0].CopyFrom(triangles);

                idx = 0;
                float heightScale = length / (heightSegments - 1);
                float angleScale = 6.28318530718f / radialSegments;
                float radScale = 1f / radialSegments;
                float heightScaleInv = 1f / (heightSegments - 1);
                for (int y = 0; y <= heightSegments; y++)
                {
                    for (int x = 0; x <= radialSegments; x++)
                    {
                        float angle = x * angleScale;
                        Vector3 position = new Vector3(radius * Mathf.Cos(angle), radius * Mathf.Sin(angle) + Curve(y * heightScaleInv, gravity) , y * heightScale);
                        Vector3 coordinates = new Vector2(x * radScale * uvTileOffset.x + uvTileOffset.z, 1 - (y * heightScaleInv * uvTileOffset.y + uvTileOffset.w));
                        vertices[idx]      = position;
                        uv[idx++]          = coordinates;
                    }
                }

                return meshData;
            });
        }

        public float Curve(float time, float scale)
        {
            float pos = time * 2 * 4 - 4; // [-4; 4] range
            return (((pos * pos) / 8f) - 2) * scale * 0.5f;
        }
    }
}
