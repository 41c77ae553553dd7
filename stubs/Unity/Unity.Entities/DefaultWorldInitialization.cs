// Stand-in for Unity Entities (DefaultWorldInitialization, ScriptBehaviourUpdateOrder): not the package;
// makes the default world with every system of the loaded game assemblies in its group, and the calls
// the engine's frame loop makes to update it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    public static class DefaultWorldInitialization
    {
        /// <summary>Creates the default world, its systems and groups, and makes it the injection world.</summary>
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var world = new World(defaultWorldName, editorWorld ? WorldFlags.Editor : WorldFlags.Game);
            World.DefaultGameObjectInjectionWorld = world;
            var systems = GetAllSystems(WorldSystemFilterFlags.Default, editorWorld);
            AddSystemsToRootLevelSystemGroups(world, systems);
            ScriptBehaviourUpdateOrder.AppendWorldToCurrentPlayerLoop(world);
            return world;
        }

        static IEnumerable<Assembly> GameAssemblies()
        {
            var self = typeof(World).Assembly;
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic) continue;
                var n = a.GetName().Name ?? "";
                if (n.StartsWith("System", StringComparison.Ordinal) || n.StartsWith("Microsoft", StringComparison.Ordinal) ||
                    n.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || n == "netstandard" || n == "mscorlib" ||
                    n.StartsWith("Newtonsoft", StringComparison.Ordinal) || n.StartsWith("JetBrains", StringComparison.Ordinal))
                    continue;
                if (a != self && !a.GetReferencedAssemblies().Any(r => r.Name == self.GetName().Name)) continue;
                yield return a;
            }
        }

        static Type[] TypesOf(Assembly a)
        {
            try { return a.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); }
        }

        static bool IsSystemType(Type t) =>
            !t.IsAbstract && !t.ContainsGenericParameters &&
            ((t.IsClass && typeof(SystemBase).IsAssignableFrom(t)) || (t.IsValueType && typeof(ISystem).IsAssignableFrom(t)));

        /// <summary>Every system type that the default world creates (not [DisableAutoCreation], filter matching).</summary>
        public static IReadOnlyList<Type> GetAllSystems(WorldSystemFilterFlags filterFlags, bool requireExecuteAlways = false)
        {
            var result = new List<Type>();
            foreach (var a in GameAssemblies())
            {
                if (a.GetCustomAttribute<DisableAutoCreationAttribute>() != null) continue;
                foreach (var t in TypesOf(a))
                {
                    if (!IsSystemType(t)) continue;
                    if (t.GetCustomAttribute<DisableAutoCreationAttribute>(false) != null) continue;
                    if (!FilterMatches(t, filterFlags)) continue;
                    result.Add(t);
                }
            }
            return result;
        }

        static bool FilterMatches(Type t, WorldSystemFilterFlags flags)
        {
            var f = t.GetCustomAttribute<WorldSystemFilterAttribute>(true);
            var systemFlags = f?.FilterFlags ?? ParentChildDefault(t);
            return (systemFlags & flags) != 0;
        }

        static WorldSystemFilterFlags ParentChildDefault(Type t)
        {
            var g = t.GetCustomAttributes<UpdateInGroupAttribute>(true).FirstOrDefault();
            var gf = g?.GroupType.GetCustomAttribute<WorldSystemFilterAttribute>(true);
            return gf?.ChildDefaultFilterFlags ?? WorldSystemFilterFlags.Default;
        }

        /// <summary>Creates the systems and puts each in its group (the group named by [UpdateInGroup], or Simulation).</summary>
        public static void AddSystemsToRootLevelSystemGroups(World world, IReadOnlyList<Type> systemTypes)
        {
            var init = world.GetOrCreateSystemManaged<InitializationSystemGroup>();
            var sim = world.GetOrCreateSystemManaged<SimulationSystemGroup>();
            var pres = world.GetOrCreateSystemManaged<PresentationSystemGroup>();
            var roots = new HashSet<Type> { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };

            var all = new List<Type>(systemTypes.Where(t => !roots.Contains(t)));
            foreach (var std in BuiltInSystems)
                if (!all.Contains(std)) all.Add(std);

            // creation order: groups first (so a system's OnCreate finds its group), then CreateAfter/CreateBefore
            var ordered = CreationOrder(all);
            var states = new List<SystemState>();
            foreach (var t in ordered)
            {
                try { states.Add(world.GetOrCreate(t)); }
                catch (Exception e) { UnityEngine.Debug.LogException(e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e); }
            }

            foreach (var s in states)
            {
                var attrs = s._type.GetCustomAttributes<UpdateInGroupAttribute>(true).ToArray();
                if (attrs.Length == 0)
                {
                    sim.AddSystemToUpdateList(s);
                    continue;
                }
                foreach (var a in attrs)
                {
                    var groupState = world.StateOf(a.GroupType);
                    if (groupState == null && typeof(ComponentSystemGroup).IsAssignableFrom(a.GroupType) && !a.GroupType.IsAbstract)
                    {
                        try { groupState = world.GetOrCreate(a.GroupType); } catch (Exception e) { UnityEngine.Debug.LogException(e); }
                    }
                    if (groupState?._instance is ComponentSystemGroup g) g.AddSystemToUpdateList(s);
                }
            }
            foreach (var g in world._systemStates.Select(s => s._instance).OfType<ComponentSystemGroup>().ToList())
                g.SortSystems();
        }

        static readonly Type[] BuiltInSystems =
        {
            typeof(UpdateWorldTimeSystem),
            typeof(BeginInitializationEntityCommandBufferSystem),
            typeof(EndInitializationEntityCommandBufferSystem),
            typeof(BeginSimulationEntityCommandBufferSystem),
            typeof(EndSimulationEntityCommandBufferSystem),
            typeof(FixedStepSimulationSystemGroup),
            typeof(BeginFixedStepSimulationEntityCommandBufferSystem),
            typeof(EndFixedStepSimulationEntityCommandBufferSystem),
            typeof(VariableRateSimulationSystemGroup),
            typeof(BeginVariableRateSimulationEntityCommandBufferSystem),
            typeof(EndVariableRateSimulationEntityCommandBufferSystem),
            typeof(LateSimulationSystemGroup),
            typeof(BeginPresentationEntityCommandBufferSystem),
            typeof(Unity.Transforms.TransformSystemGroup),
            typeof(Unity.Transforms.LocalToWorldSystem),
        };

        static List<Type> CreationOrder(List<Type> types)
        {
            var set = new HashSet<Type>(types);
            var sorted = types.OrderBy(t => typeof(ComponentSystemGroup).IsAssignableFrom(t) ? 0 : 1)
                .ThenBy(t => t.FullName, StringComparer.Ordinal).ToList();
            var result = new List<Type>();
            var visiting = new HashSet<Type>();
            var done = new HashSet<Type>();
            void Visit(Type t)
            {
                if (done.Contains(t) || !set.Contains(t) || !visiting.Add(t)) return;
                foreach (var a in t.GetCustomAttributes<CreateAfterAttribute>(true)) Visit(a.SystemType);
                foreach (var other in sorted)
                    if (other != t && other.GetCustomAttributes<CreateBeforeAttribute>(true).Any(b => b.SystemType == t)) Visit(other);
                visiting.Remove(t);
                done.Add(t);
                result.Add(t);
            }
            foreach (var t in sorted) Visit(t);
            return result;
        }
    }

    /// <summary>The package's hook-up of a world to the engine's player loop; here a list the frame loop walks.</summary>
    public static class ScriptBehaviourUpdateOrder
    {
        internal static readonly List<World> s_Worlds = new List<World>();

        public static void AppendWorldToCurrentPlayerLoop(World world)
        {
            if (world != null && !s_Worlds.Contains(world)) s_Worlds.Add(world);
        }

        public static void RemoveWorldFromCurrentPlayerLoop(World world) => s_Worlds.Remove(world);
        public static bool IsWorldInCurrentPlayerLoop(World world) => s_Worlds.Contains(world);
    }
}

namespace Unity.Entities.StandIn
{
    /// <summary>
    /// The engine-side calls of the frame loop for the worlds added to the player loop: Initialization
    /// runs at the start of the frame, Simulation after MonoBehaviour.Update, Presentation after LateUpdate.
    /// </summary>
    public static class WorldPlayerLoop
    {
        static IEnumerable<World> Worlds() =>
            ScriptBehaviourUpdateOrder.s_Worlds.Where(w => w.IsCreated && !w.QuitUpdate).ToArray();

        /// <summary>Creates the default world the way the package does at start-up, if there is none yet.</summary>
        public static World EnsureDefaultWorld(string name = "Default World")
        {
            var w = World.DefaultGameObjectInjectionWorld;
            if (w != null && w.IsCreated) return w;
            return DefaultWorldInitialization.Initialize(name);
        }

        public static void Initialization()
        {
            foreach (var w in Worlds()) w.GetExistingSystemManaged<InitializationSystemGroup>()?.Update();
        }

        public static void Simulation()
        {
            foreach (var w in Worlds()) w.GetExistingSystemManaged<SimulationSystemGroup>()?.Update();
        }

        public static void Presentation()
        {
            foreach (var w in Worlds()) w.GetExistingSystemManaged<PresentationSystemGroup>()?.Update();
        }

        /// <summary>The three phases one after the other.</summary>
        public static void Frame()
        {
            Initialization();
            Simulation();
            Presentation();
        }

        /// <summary>Disposes every world (the engine does this on quit).</summary>
        public static void Shutdown()
        {
            ScriptBehaviourUpdateOrder.s_Worlds.Clear();
            World.DisposeAllWorlds();
        }
    }
}
