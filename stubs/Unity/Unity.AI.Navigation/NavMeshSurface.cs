// Stand-in for Unity's AI Navigation package (Unity.AI.Navigation: NavMeshSurface, NavMeshModifier, CollectObjects):
// not the package; nothing is baked, a surface holds its settings and the NavMeshData it was given.
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = ~0;
        public int defaultArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public bool overrideTileSize { get; set; }
        public int tileSize { get; set; } = 256;
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public bool buildHeightMesh { get; set; }
        public NavMeshData navMeshData { get; set; }

        /// <summary>No geometry is gathered: a build makes empty data bounded by the surface's volume.</summary>
        public void BuildNavMesh() => navMeshData = new NavMeshData(agentTypeID) { sourceBounds = new Bounds(center, size) };
        public AsyncOperation UpdateNavMesh(NavMeshData data) { navMeshData = data; var op = new AsyncOperation(); op.Complete(); return op; }
        public void AddData() { }
        public void RemoveData() { }
    }

    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
    }
}
