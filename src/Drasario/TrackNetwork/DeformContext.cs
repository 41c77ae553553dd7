/*
 * Holds the options for a deform pass and two per-context caches: a MeshDataCache and a dictionary
 * of MeshData built per Mesh. GetMeshData fills the dictionary on demand, and ClearMeshData
 * empties it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.TrackCommon;
using UnityEngine;

namespace Drasario.TrackNetwork
{
    public class DeformContext
    {
        public static readonly int DefaultLightmapSize = 1024;

        public bool CalculateLightmaps = false;
        public bool RebuildLocator = false;
        public bool SynchroneDeform = false;
        public bool DisableVersionning = false;
        public bool Streaming = false;
        public bool LandmarkVisibility = false;
        public bool ShadowCasters = false;
        public bool UseInstancing = false;
        public bool EnableShadowCasters;
        public MeshDataCache MeshData;
        private bool _multithreaded;
        private TaskGroup<VerticesDeformerData> _deformTasks;

        /// <summary>
        /// Turning multithreading on creates the task group once; turning it off keeps the group,
        /// so DeformTasks is null only until multithreading has first been enabled.
        /// </summary>
        public bool Multithreaded
        {
            get => _multithreaded;
            set
            {
                _multithreaded = value;
                if (_multithreaded && _deformTasks == null)
                {
                    _deformTasks = new TaskGroup<VerticesDeformerData>(64);
                }
            }
        }
        public bool MergeMeshes = true;

        private Dictionary<Mesh, MeshData> _meshToData = new Dictionary<Mesh, MeshData>();

        public DeformContext()
        {
            MeshData = new MeshDataCache();
        }

        public TaskGroup<VerticesDeformerData> DeformTasks => _deformTasks;

        /// <summary>
        /// Copies only the listed switches. The clone gets its own new MeshDataCache and an empty
        /// mesh dictionary, while Multithreaded and EnableShadowCasters keep their defaults.
        /// </summary>
        public DeformContext Clone()
        {
            return new DeformContext()
            {
                CalculateLightmaps = CalculateLightmaps,
                RebuildLocator = RebuildLocator,
                SynchroneDeform = SynchroneDeform,
                DisableVersionning = DisableVersionning,
                Streaming = Streaming,
                LandmarkVisibility = LandmarkVisibility,
                MergeMeshes = MergeMeshes,
                ShadowCasters = ShadowCasters,
                UseInstancing = UseInstancing,
            };
        }

        /// <summary>
        /// Builds MeshData the first time a mesh is requested and returns that same object
        /// afterwards. The tangent setting is read only at that first build, so changing it later
        /// does not affect cached meshes until ClearMeshData runs.
        /// </summary>
        public MeshData GetMeshData(Mesh mesh)
        {
            if (!_meshToData.TryGetValue(mesh, out var meshData))
            {
                meshData = new MeshData();
                meshData.FromMesh(mesh, IgnoreTangents());
                _meshToData.Add(mesh, meshData);
            }
            return meshData;
        }

        public static bool IgnoreTangents()
        {
            return TrackPlugin.Proxy.IgnoreMeshTangents;
        }

        /// <summary>
        /// A single shared instance, so its mesh dictionary collects entries from every caller that
        /// uses it.
        /// </summary>
        public static readonly DeformContext Default = new DeformContext();

        public void ClearMeshData()
        {
            _meshToData.Clear();
        }

        /// <summary>
        /// Ignores this context and reads the track's merger setting.
        /// </summary>
        public bool MergeBlock(Track track)
        {
            return track.BlocksMerger.MergeBlocksEnabled;
        }
    }
}
