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
            // Unity's version first looks for an ICustomBootstrap in the loaded assemblies and
            // lets it make the worlds. This stub never does, and always builds the default world
            // itself.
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
            // requireExecuteAlways is ignored here, so Initialize with editorWorld true still gets
            // every matching system. In Unity this flag keeps only systems marked [ExecuteAlways].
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
            var states = world.GetOrCreateSystemsAndLogException(ordered);

            for (int si = 0; si < states.Count; si++)
            {
                var s = states[si];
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
                        try
                        {
                            groupState = world.GetOrCreate(a.GroupType);
                            if (!states.Contains(groupState)) states.Add(groupState); // placed in its own group below
                        }
                        catch (Exception e) { UnityEngine.Debug.LogException(e); }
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

    /// <summary>
    /// The package's hook-up of a world to the engine's player loop: the world's three root groups are added
    /// at the end of the Initialization, Update and PreLateUpdate phases of UnityEngine.LowLevel.PlayerLoop,
    /// which the engine runs each frame.
    /// </summary>
    public static class ScriptBehaviourUpdateOrder
    {
        internal static readonly List<World> s_Worlds = new List<World>();

        /// <summary>Marks the player loop entries added for a world.</summary>
        sealed class WorldUpdate
        {
            public readonly World World;
            public readonly Type Group;
            public WorldUpdate(World world, Type group) { World = world; Group = group; }
            public void Run()
            {
                if (!World.IsCreated || World.QuitUpdate) return;
                (World.GetExistingSystemManaged(Group) as ComponentSystemGroup)?.Update();
            }
        }

        public static void AppendWorldToCurrentPlayerLoop(World world)
        {
            if (world == null) return;
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            AppendWorldToPlayerLoop(world, ref loop);
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }

        public static void AppendWorldToPlayerLoop(World world, ref UnityEngine.LowLevel.PlayerLoopSystem playerLoop)
        {
            if (world == null) return;
            if (!s_Worlds.Contains(world)) s_Worlds.Add(world);
            RemoveWorldFromPlayerLoop(world, ref playerLoop);
            Append(ref playerLoop, typeof(UnityEngine.PlayerLoop.Initialization), new WorldUpdate(world, typeof(InitializationSystemGroup)), typeof(InitializationSystemGroup));
            Append(ref playerLoop, typeof(UnityEngine.PlayerLoop.Update), new WorldUpdate(world, typeof(SimulationSystemGroup)), typeof(SimulationSystemGroup));
            Append(ref playerLoop, typeof(UnityEngine.PlayerLoop.PreLateUpdate), new WorldUpdate(world, typeof(PresentationSystemGroup)), typeof(PresentationSystemGroup));
        }

        static void Append(ref UnityEngine.LowLevel.PlayerLoopSystem loop, Type phase, WorldUpdate update, Type groupType)
        {
            var subs = loop.subSystemList;
            if (subs == null) return;
            for (int i = 0; i < subs.Length; i++)
            {
                if (subs[i].type != phase) continue;
                var list = new List<UnityEngine.LowLevel.PlayerLoopSystem>(subs[i].subSystemList ?? Array.Empty<UnityEngine.LowLevel.PlayerLoopSystem>());
                list.Add(new UnityEngine.LowLevel.PlayerLoopSystem { type = groupType, updateDelegate = update.Run });
                subs[i].subSystemList = list.ToArray();
                return;
            }
        }

        static bool IsFor(UnityEngine.LowLevel.PlayerLoopSystem s, World world) =>
            s.updateDelegate != null && s.updateDelegate.Target is WorldUpdate u && (world == null || u.World == world);

        static void Remove(ref UnityEngine.LowLevel.PlayerLoopSystem loop, World world)
        {
            if (loop.subSystemList == null) return;
            var kept = new List<UnityEngine.LowLevel.PlayerLoopSystem>();
            foreach (var sub in loop.subSystemList)
            {
                if (IsFor(sub, world)) continue;
                var copy = sub;
                Remove(ref copy, world);
                kept.Add(copy);
            }
            loop.subSystemList = kept.ToArray();
        }

        public static void RemoveWorldFromPlayerLoop(World world, ref UnityEngine.LowLevel.PlayerLoopSystem playerLoop) => Remove(ref playerLoop, world);

        public static void RemoveWorldFromCurrentPlayerLoop(World world)
        {
            s_Worlds.Remove(world);
            var loop = UnityEngine.LowLevel.PlayerLoop.GetCurrentPlayerLoop();
            Remove(ref loop, world);
            UnityEngine.LowLevel.PlayerLoop.SetPlayerLoop(loop);
        }

        static bool Contains(UnityEngine.LowLevel.PlayerLoopSystem loop, World world)
        {
            if (IsFor(loop, world)) return true;
            if (loop.subSystemList != null)
                foreach (var sub in loop.subSystemList) if (Contains(sub, world)) return true;
            return false;
        }
    }

    /// <summary>The package's automatic start-up: makes the default world before the first scene loads.</summary>
    public static class AutomaticWorldBootstrap
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void Initialize()
        {
            // Unity skips this start-up when the UNITY_DISABLE_AUTOMATIC_SYSTEM_BOOTSTRAP define
            // is set. This stub has no such switch and returns early only when a created default
            // world already exists.
            var w = World.DefaultGameObjectInjectionWorld;
            if (w != null && w.IsCreated) return;
            DefaultWorldInitialization.Initialize("Default World", false);
        }
    }
}

namespace Unity.Entities.StandIn
{
    /// <summary>
    /// Engine-side calls for the worlds: the default world's start-up (the package does it before the first
    /// scene loads) and the disposal of every world (on quit). Once made, a world is updated by the
    /// UnityEngine.LowLevel.PlayerLoop entries that ScriptBehaviourUpdateOrder added (Initialization, Update,
    /// PreLateUpdate phases).
    /// </summary>
    public static class WorldPlayerLoop
    {
        /// <summary>Takes every world out of the player loop and disposes it (the engine does this on quit).</summary>
        public static void Shutdown()
        {
            foreach (var w in ScriptBehaviourUpdateOrder.s_Worlds.ToArray())
                ScriptBehaviourUpdateOrder.RemoveWorldFromCurrentPlayerLoop(w);
            World.DisposeAllWorlds();
        }
    }
}
