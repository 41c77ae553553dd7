// Stand-in for the Unity engine (UnityEngine.AI: NavMesh, NavMeshHit, NavMeshPath, NavMeshPathStatus, NavMeshData,
// NavMeshObstacle, NavMeshAgent): not the engine; no navmesh is baked, so the walkable area is taken to be all open
// space: a position samples to itself, a path is the straight segment between its ends, and an agent walks it.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, LowQualityObstacleAvoidance, MedQualityObstacleAvoidance, GoodQualityObstacleAvoidance, HighQualityObstacleAvoidance }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
        public override string ToString() => $"NavMeshHit(position {position}, distance {distance}, hit {hit})";
    }

    public sealed class NavMeshPath
    {
        internal Vector3[] m_Corners = new Vector3[0];
        public Vector3[] corners => (Vector3[])m_Corners.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Mathf.Min(results.Length, m_Corners.Length);
            for (int i = 0; i < n; i++) results[i] = m_Corners[i];
            return n;
        }
        public void ClearCorners() { m_Corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public sealed class NavMeshData : Object
    {
        public NavMeshData() { }
        public NavMeshData(int agentTypeID) { }
        public Bounds sourceBounds { get; set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public struct NavMeshDataInstance
    {
        internal int m_Id;
        public bool valid => m_Id != 0;
        public void Remove() => m_Id = 0;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly string[] s_Areas = { "Walkable", "Not Walkable", "Jump" };
        static int s_NextData = 1;

        public delegate void OnNavMeshPreUpdate();
        public static OnNavMeshPreUpdate onPreUpdate;

        static bool Walkable(int areaMask) => (areaMask & 1) != 0;

        public static int GetAreaFromName(string areaName)
        {
            int i = System.Array.IndexOf(s_Areas, areaName);
            return i;
        }

        public static float GetAreaCost(int areaIndex) => 1f;
        public static void SetAreaCost(int areaIndex, float cost) { }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            bool ok = Walkable(areaMask) && maxDistance >= 0f;
            hit = ok ? new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true } : default;
            return ok;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) return false;
            if (!Walkable(areaMask)) { path.ClearCorners(); return false; }
            path.m_Corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>Open space has no edge: the closest "edge" is reported at the position itself, with no wall normal.</summary>
        public static bool FindClosestEdge(Vector3 sourcePosition, out NavMeshHit hit, int areaMask)
        {
            bool ok = Walkable(areaMask);
            hit = ok ? new NavMeshHit { position = sourcePosition, normal = Vector3.zero, distance = 0f, mask = 1, hit = true } : default;
            return ok;
        }

        /// <summary>Nothing blocks a straight move in open space.</summary>
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1 };
            return false;
        }

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) => new NavMeshDataInstance { m_Id = s_NextData++ };
        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData, Vector3 position, Quaternion rotation) => AddNavMeshData(navMeshData);
        public static void RemoveNavMeshData(NavMeshDataInstance handle) { }
        public static void RemoveAllNavMeshData() { }
    }

    public sealed class NavMeshObstacle : Behaviour
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 velocity { get; set; }
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public float carvingMoveThreshold { get; set; } = 0.1f;
        public float carvingTimeToStationary { get; set; } = 0.5f;
        public NavMeshObstacleShape shape { get; set; }
    }

    /// <summary>Walks the straight path to its destination at its speed, in the frame loop (no avoidance, no acceleration).</summary>
    public sealed class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> s_Moving = new List<NavMeshAgent>();
        static bool s_Hooked;

        Vector3 m_Destination;
        bool m_HasPath;
        bool m_Stopped;
        NavMeshPath m_Path = new NavMeshPath();

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public int agentTypeID { get; set; }
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int avoidancePriority { get; set; } = 50;
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; }
        public bool isOnNavMesh => true;
        public bool isOnOffMeshLink => false;
        public bool pathPending => false;
        public bool hasPath => m_HasPath;
        public bool isStopped { get => m_Stopped; set => m_Stopped = value; }
        public Vector3 velocity { get; set; }
        public Vector3 desiredVelocity => m_HasPath && !m_Stopped ? (m_Destination - transform.position).normalized * speed : Vector3.zero;
        public Vector3 nextPosition { get => transform.position; set { if (updatePosition) transform.position = value; } }
        public Vector3 steeringTarget => m_HasPath ? m_Destination : transform.position;
        public Vector3 destination { get => m_HasPath ? m_Destination : transform.position; set => SetDestination(value); }
        public float remainingDistance => m_HasPath ? Vector3.Distance(transform.position, m_Destination) : 0f;
        public NavMeshPathStatus pathStatus => m_Path.status;
        public NavMeshPath path { get => m_Path; set { if (value != null) SetPath(value); } }

        public bool SetDestination(Vector3 target)
        {
            NavMesh.CalculatePath(transform.position, target, areaMask, m_Path);
            m_Destination = target;
            m_HasPath = true;
            Hook();
            if (!s_Moving.Contains(this)) s_Moving.Add(this);
            return true;
        }
        public bool SetPath(NavMeshPath p)
        {
            var c = p.corners;
            if (c.Length == 0) return false;
            return SetDestination(c[c.Length - 1]);
        }
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath p) => NavMesh.CalculatePath(transform.position, targetPosition, areaMask, p);
        public void ResetPath() { m_HasPath = false; m_Path.ClearCorners(); s_Moving.Remove(this); }
        public bool Warp(Vector3 newPosition) { transform.position = newPosition; ResetPath(); return true; }
        public void Move(Vector3 offset) { transform.position += offset; }
        public bool SamplePathPosition(int mask, float maxDistance, out NavMeshHit hit) => NavMesh.SamplePosition(transform.position, out hit, maxDistance, mask);
        public bool FindClosestEdge(out NavMeshHit hit) => NavMesh.FindClosestEdge(transform.position, out hit, areaMask);
        public bool Raycast(Vector3 targetPosition, out NavMeshHit hit) => NavMesh.Raycast(transform.position, targetPosition, out hit, areaMask);

        static void Hook()
        {
            if (s_Hooked) return;
            s_Hooked = true;
            UnityEngine.StandIn.Engine.SetBuiltIn(typeof(PlayerLoop.PreLateUpdate.AIUpdatePostScript), Tick);
        }

        static void Tick()
        {
            foreach (var a in s_Moving.ToArray())
            {
                if (a == null) { s_Moving.Remove(a); continue; }
                if (!a.isActiveAndEnabled || a.m_Stopped || !a.m_HasPath) continue;
                Vector3 pos = a.transform.position;
                Vector3 to = a.m_Destination - pos;
                float dist = to.magnitude;
                if (dist <= Mathf.Max(a.stoppingDistance, 0.0001f)) { a.velocity = Vector3.zero; continue; }
                float step = a.speed * Time.deltaTime;
                Vector3 move = to / dist * Mathf.Min(step, dist - a.stoppingDistance);
                a.velocity = Time.deltaTime > 0f ? move / Time.deltaTime : Vector3.zero;
                if (a.updatePosition) a.transform.position = pos + move;
                if (a.updateRotation && move.sqrMagnitude > 0f)
                {
                    Vector3 flat = new Vector3(move.x, 0f, move.z);
                    if (flat.sqrMagnitude > 0f) a.transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
                }
            }
        }
    }
}
