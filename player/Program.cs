// The start: does the engine's part and no more. It registers the root scene (built in code, as
// the scene file would hold it), runs the load hooks in the engine's order (the game's own start,
// RootManager.OnGameLoad, loads the root scene), prints how many systems the default world created and
// in which root groups, then runs frames of the player loop until the boot
// sequence has finished, printing each boot step and where the game goes after it. Given an input file,
// it plays it (InputScript) and runs on to 60 frames past its last line; it prints the screen as it changes (ScreenPrinter).
using System;
using System.Collections.Generic;
using System.Reflection;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int maxFrames = 3000;
            InputScript input = null;
            foreach (string arg in args)
            {
                if (int.TryParse(arg, out int n)) maxFrames = n;
                else input = InputScript.Load(arg);
            }
            Assembly game = typeof(RootManager).Assembly;
            bool bootFinished = false;
            IBootSequence boot = null;

            Engine.RegisterScene(Project.RootManagerScenePath, scene => RootScene.Build(game, component =>
            {
                boot = (IBootSequence)component;
                boot.StepStartedEvent += step => Console.WriteLine($"boot step started: {step.Name}");
                boot.StepFinishedEvent += step => Console.WriteLine($"boot step finished: {step.Name}");
                boot.BootFinishedEvent += () => bootFinished = true;
            }));

            input?.Connect();
            ScreenPrinter.Start();
            int ran = 0;
            Engine.Start(game, null, hook =>
            {
                ran++;
                Console.WriteLine($"load hook: {hook.DeclaringType.FullName}.{hook.Name}");
            });
            Console.WriteLine($"load hooks run: {ran}");
            PrintDefaultWorld();

            bool finished = Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return bootFinished || Engine.QuitRequested; }, maxFrames);
            if (input != null) Engine.RunUntil(() => Time.frameCount > input.LastFrame + 60 || Engine.QuitRequested, input.LastFrame + 61);
            Console.WriteLine($"root manager ready: {RootManager.IsReady()}");
            Console.WriteLine(boot == null
                ? "boot sequence: missing from the root scene"
                : finished && bootFinished ? "boot sequence: finished" : $"boot sequence: not finished after {maxFrames} frames");

            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Console.WriteLine($"scene loaded: {SceneManager.GetSceneAt(i).name}");
            }
            if (GameModeManager.HasInstance && GameModeManager.Instance.CurrentGameMode != null)
            {
                Console.WriteLine($"game mode: {GameModeManager.Instance.CurrentGameMode.GetType().Name}");
            }
            return bootFinished ? Engine.ExitCode : 1;
        }

        /// <summary>How many systems the default world created, and how many each root group updates (nested groups included).</summary>
        static void PrintDefaultWorld()
        {
            World world = World.DefaultGameObjectInjectionWorld;
            if (world == null || !world.IsCreated)
            {
                Console.WriteLine("default world: none");
                return;
            }
            var all = world.GetAllSystems();
            Console.WriteLine($"default world: {all.Length} systems");
            var placed = new HashSet<SystemHandle>();
            foreach (Type root in new[] { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) })
            {
                var group = world.GetExistingSystemManaged(root) as ComponentSystemGroup;
                placed.Add(world.GetExistingSystem(root));
                int before = placed.Count;
                if (group != null) CollectGroup(world, group, placed);
                Console.WriteLine($"  {root.Name}: {placed.Count - before} systems");
            }
            int outside = 0;
            foreach (SystemHandle h in all) if (!placed.Contains(h)) outside++;
            if (outside > 0) Console.WriteLine($"  in no root group: {outside} systems");
        }

        static void CollectGroup(World world, ComponentSystemGroup group, HashSet<SystemHandle> placed)
        {
            foreach (SystemHandle h in group.GetAllSystems())
            {
                if (!placed.Add(h)) continue;
                if (world.GetExistingSystemManaged(world.Unmanaged.ResolveSystemState(h).Type) is ComponentSystemGroup sub) CollectGroup(world, sub, placed);
            }
        }
    }
}
