using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics;
using Unity.Entities;
using Unity.Entities.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.DOTS
{
    /// <summary>
    /// The package's load hook makes the default world with every system of the game in its group; with the
    /// scene's DOTS managers awake (they make the time singletons that the systems read), each part's systems
    /// are created and updated by the frames of the player loop, and no creation or update logs an exception.
    /// </summary>
    [Collection("Engine")]
    public class DefaultWorldTests
    {
        // The parts that have systems, told by the systems' namespaces and names.
        static readonly (string Part, Func<Type, bool> Holds)[] Parts =
        {
            ("AI", t => !IsTraffic(t) && (t.Namespace.StartsWith("Drasario.Ai.") || t.Namespace.StartsWith("Drasario.GCU3.Ai."))),
            ("racing line", t => t.Namespace.StartsWith("Drasario.RacingLine.")),
            ("vehicle", t => t.Namespace.StartsWith("Drasario.Vehicle.")),
            ("physics", t => t.Namespace.StartsWith("Drasario.Physics")),
            ("terrain", t => t.Namespace.StartsWith("Drasario.Terrain") || t.Namespace.StartsWith("Drasario.TrackNetwork")),
            ("traffic", IsTraffic),
        };

        static bool IsTraffic(Type t) => t.Name.StartsWith("Traffic");

        static bool IsSystem(Type t) => !t.IsAbstract && t.Namespace != null &&
            ((t.IsClass && typeof(SystemBase).IsAssignableFrom(t)) || (t.IsValueType && typeof(ISystem).IsAssignableFrom(t)));

        [Fact]
        public void EveryPartsSystemsAreCreatedAndUpdatedWithoutException()
        {
            Engine.Reset();
            WorldPlayerLoop.Shutdown();
            var exceptions = new List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception) exceptions.Add(condition + "\n" + stackTrace);
            };
            Application.logMessageReceived += onLog;
            try
            {
                Drasario.Player.Assets.Register();
                AutomaticWorldBootstrap.Initialize();
                World world = World.DefaultGameObjectInjectionWorld;
                Assert.NotNull(world);
                // as the scene holds them: they make the fixed step, time scale and physics time singletons
                new GameObject("CommonDOTSManager").AddComponent<CommonDOTSManager>();
                new GameObject("PhysicsManager").AddComponent<PhysicsManager>();
                Engine.RunFrames(10);

                // each system the root groups update, with the group that updates it
                var groupOf = new Dictionary<Type, Type>();
                void Walk(ComponentSystemGroup group)
                {
                    foreach (SystemHandle h in group.GetAllSystems())
                    {
                        Type t = world.Unmanaged.ResolveSystemState(h).Type;
                        if (groupOf.ContainsKey(t)) continue;
                        groupOf.Add(t, group.GetType());
                        if (world.GetExistingSystemManaged(t) is ComponentSystemGroup sub) Walk(sub);
                    }
                }
                Walk(world.GetExistingSystemManaged<InitializationSystemGroup>());
                Walk(world.GetExistingSystemManaged<SimulationSystemGroup>());
                Walk(world.GetExistingSystemManaged<PresentationSystemGroup>());

                Type[] gameSystems = typeof(RootManager).Assembly.GetTypes().Where(IsSystem).ToArray();
                foreach (var (part, holds) in Parts)
                {
                    Type[] systems = gameSystems.Where(holds).ToArray();
                    Assert.True(systems.Length > 0, $"the build holds no {part} system");
                    Type updated = systems.FirstOrDefault(t => world.GetExistingSystem(t) != SystemHandle.Null && groupOf.ContainsKey(t) &&
                        world.Unmanaged.ResolveSystemStateRef(world.GetExistingSystem(groupOf[t])).LastSystemVersion > 0);
                    Assert.True(updated != null, $"no {part} system is created and updated by a group of the default world");
                }
                Assert.True(exceptions.Count == 0, string.Join("\n", exceptions));
            }
            finally
            {
                Application.logMessageReceived -= onLog;
                WorldPlayerLoop.Shutdown();
                Engine.Reset();
            }
        }
    }
}
