// Stand-in for Unity Entities (ComponentSystemGroup and the default groups): not the package; a group
// updates its systems in order (OrderFirst/OrderLast, UpdateBefore/UpdateAfter), as many times as its
// rate manager says.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities
{
    public abstract class ComponentSystemGroup : SystemBase
    {
        internal readonly List<SystemState> _systems = new List<SystemState>();
        bool _sortNeeded;

        public IRateManager RateManager { get; set; }
        public bool EnableSystemSorting { get; set; } = true;
        public float Timestep => RateManager?.Timestep ?? 0f;

        public IReadOnlyList<ComponentSystemBase> Systems => _systems.Select(s => s._instance as ComponentSystemBase).Where(x => x != null).ToList();

        public NativeList<SystemHandle> GetAllSystems(Allocator allocator = Allocator.Temp)
        {
            var l = new NativeList<SystemHandle>(Math.Max(1, _systems.Count), allocator);
            foreach (var s in _systems) l.Add(s.SystemHandle);
            return l;
        }

        public void AddSystemToUpdateList(SystemBase sys)
        {
            if (sys == null) throw new ArgumentNullException(nameof(sys));
            AddSystemToUpdateList(sys.m_State);
        }

        public void AddSystemToUpdateList(SystemHandle sys) => AddSystemToUpdateList(sys.State);

        internal void AddSystemToUpdateList(SystemState state)
        {
            if (state == null || _systems.Contains(state)) return;
            if (state._instance == this) throw new ArgumentException("A group cannot contain itself");
            _systems.Add(state);
            _sortNeeded = true;
        }

        public void SortSystems()
        {
            _sortNeeded = false;
            if (!EnableSystemSorting) return;
            var sorted = SystemSorter.Sort(_systems);
            _systems.Clear();
            _systems.AddRange(sorted);
        }

        protected internal override void OnUpdate()
        {
            if (_sortNeeded) SortSystems();
            if (RateManager == null)
            {
                UpdateAllSystems();
                return;
            }
            while (RateManager.ShouldGroupUpdate(this))
                UpdateAllSystems();
        }

        void UpdateAllSystems()
        {
            foreach (var s in _systems.ToArray())
            {
                if (World == null || !World.IsCreated) return;
                try { s.Update(); }
                catch (Exception e) { UnityEngine.Debug.LogException(e); }
            }
        }

        protected internal override void OnDestroy()
        {
            _systems.Clear();
        }
    }

    /// <summary>Older name of SystemBase's base; kept for the Systems list type.</summary>
    public abstract class ComponentSystemBase { }

    internal static class SystemSorter
    {
        /// <summary>
        /// Rank is always called with a null group, so OrderFirst or OrderLast from an
        /// [UpdateInGroup] naming any group puts the system first or last in every group it is in.
        /// Unity looks only at the attribute that names the group being sorted.
        /// </summary>
        static int Rank(SystemState s, Type group)
        {
            foreach (var a in s._type.GetCustomAttributes<UpdateInGroupAttribute>(true))
                if (group == null || a.GroupType == group || a.GroupType.IsAssignableFrom(group))
                {
                    if (a.OrderFirst) return 0;
                    if (a.OrderLast) return 2;
                }
            return 1;
        }

        public static List<SystemState> Sort(List<SystemState> systems)
        {
            var result = new List<SystemState>();
            for (int rank = 0; rank < 3; rank++)
            {
                var bucket = systems.Where(s => Rank(s, null) == rank).OrderBy(s => s._type.FullName, StringComparer.Ordinal).ToList();
                result.AddRange(TopoSort(bucket));
            }
            return result;
        }

        static List<SystemState> TopoSort(List<SystemState> list)
        {
            int n = list.Count;
            var after = new List<int>[n]; // after[i]: systems that must run after i
            var indeg = new int[n];
            for (int i = 0; i < n; i++) after[i] = new List<int>();
            int IndexOf(Type t) => list.FindIndex(s => s._type == t);
            for (int i = 0; i < n; i++)
            {
                foreach (var b in list[i]._type.GetCustomAttributes<UpdateBeforeAttribute>(true))
                {
                    int j = IndexOf(b.SystemType);
                    // Only systems in the same rank bucket are found, so an UpdateBefore or
                    // UpdateAfter naming a system in another group or bucket is dropped silently.
                    // Unity logs a warning for such an attribute.
                    if (j >= 0 && j != i) { after[i].Add(j); indeg[j]++; }
                }
                foreach (var a in list[i]._type.GetCustomAttributes<UpdateAfterAttribute>(true))
                {
                    int j = IndexOf(a.SystemType);
                    if (j >= 0 && j != i) { after[j].Add(i); indeg[i]++; }
                }
            }
            var result = new List<SystemState>();
            var done = new bool[n];
            while (result.Count < n)
            {
                int pick = -1;
                for (int i = 0; i < n; i++) if (!done[i] && indeg[i] == 0) { pick = i; break; }
                // Unlike Unity, which reports a circular ordering error, nothing is logged here.
                // For example, A after B and B after A leave both with indegree 1, so no pick is
                // found.
                if (pick < 0)
                {
                    // a cycle: keep the remaining systems in name order
                    for (int i = 0; i < n; i++) if (!done[i]) { done[i] = true; result.Add(list[i]); }
                    break;
                }
                done[pick] = true;
                result.Add(list[pick]);
                foreach (var j in after[pick]) indeg[j]--;
            }
            return result;
        }
    }

    public class InitializationSystemGroup : ComponentSystemGroup { }

    public class SimulationSystemGroup : ComponentSystemGroup { }

    public class PresentationSystemGroup : ComponentSystemGroup { }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(BeginSimulationEntityCommandBufferSystem))]
    public class FixedStepSimulationSystemGroup : ComponentSystemGroup
    {
        public new float Timestep
        {
            get => RateManager?.Timestep ?? 0f;
            set { if (RateManager != null) RateManager.Timestep = value; }
        }

        public FixedStepSimulationSystemGroup()
        {
            RateManager = new RateUtils.FixedRateCatchUpManager(1f / 60f);
        }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderFirst = true)]
    [UpdateAfter(typeof(FixedStepSimulationSystemGroup))]
    public class VariableRateSimulationSystemGroup : ComponentSystemGroup
    {
        public VariableRateSimulationSystemGroup() { RateManager = new RateUtils.VariableRateManager(); }
    }

    [UpdateInGroup(typeof(SimulationSystemGroup), OrderLast = true)]
    [UpdateBefore(typeof(EndSimulationEntityCommandBufferSystem))]
    public class LateSimulationSystemGroup : ComponentSystemGroup { }

    /// <summary>Sets the world's time from the engine's frame time.</summary>
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderFirst = true)]
    public partial class UpdateWorldTimeSystem : SystemBase
    {
        protected internal override void OnUpdate()
        {
            float dt = UnityEngine.Time.deltaTime;
            var t = World.Time;
            dt = Math.Min(dt, World.MaximumDeltaTime);
            World.SetTime(new Core.TimeData(t.ElapsedTime + dt, dt));
        }
    }
}
