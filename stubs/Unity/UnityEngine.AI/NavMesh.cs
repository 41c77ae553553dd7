// Stand-in for the Unity engine (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath, NavMeshPathStatus, NavMeshData,
// NavMeshObstacle): not the engine; no navmesh is baked, so the walkable area ("Walkable", area 0) is taken to be all
// open space: a position samples to itself, and a path is the straight segment between its ends.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
        public override string ToString() => $"NavMeshHit(position {position}, distance {distance})";
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public sealed class NavMeshData : Object
    {
        public Bounds sourceBounds { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly string[] s_Areas = { "Walkable", "Not Walkable", "Jump" };

        static bool Walkable(int areaMask) => (areaMask & 1) != 0;

        /// <summary>The built-in areas: Walkable 0, Not Walkable 1, Jump 2; -1 for another name.</summary>
        public static int GetAreaFromName(string areaName) => Array.IndexOf(s_Areas, areaName);

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool ok = Walkable(areaMask) && maxDistance >= 0f;
            hit = ok ? new NavMeshHit { position = sourcePosition, normal = Vector3.up, mask = 1, hit = true } : default;
            return ok;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            bool ok = Walkable(areaMask);
            path.m_Corners = ok ? new[] { sourcePosition, targetPosition } : new Vector3[0];
            path.status = ok ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return ok;
        }

        /// <summary>Open space has no edge: the closest "edge" is reported at the position itself, with no wall normal.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            bool ok = Walkable(areaMask);
            hit = ok ? new NavMeshHit { position = sourcePosition, mask = 1, hit = true } : default;
            return ok;
        }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
    }
}
