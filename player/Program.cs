// The start: does the engine's part and no more. It registers the root scene and the scenes, prefabs and
// assets the game loads (built in code, as their files would hold them), runs the load hooks in the engine's
// order (the game's own start, RootManager.OnGameLoad, loads the root scene), prints how many systems the
// default world created and in which root groups, then runs frames of the player loop until the boot
// sequence has finished and the game mode it starts shows its menu, printing each boot step, the game mode,
// the menu, and whether the save of an earlier run was found and loaded. Given an input file, it plays it
// (InputScript) and runs on to 60 frames past its last line; it prints the screen as it changes (ScreenPrinter).
// With --write-database, it only writes the shipped database from its source (DatabaseFile).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.Core.UI;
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
            if (args.Length == 1 && args[0] == "--write-database")
            {
                DatabaseFile.Write();
                Console.WriteLine($"database written: {DatabaseFile.Path}");
                return 0;
            }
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
            string menuShown = null;

            // The save that an earlier run wrote, if any (the player save is the first module written).
            string saveFolder = Application.persistentDataPath;
            bool earlierSave = File.Exists(Path.Combine(saveFolder, "Player.bin"));
            Console.WriteLine(earlierSave ? $"save: found in {saveFolder}" : $"save: none yet in {saveFolder}");

            Assets.Register();
            TitleScreen.Register();
            AccountServerSetting.Apply();
            Engine.RegisterScene(Project.RootManagerScenePath, scene => RootScene.Build(component =>
            {
                boot = (IBootSequence)component;
                boot.StepStartedEvent += step =>
                {
                    Console.WriteLine($"boot step started: {step.Name}");
                    if (step is StartGameStep)
                    {
                        GameModeManager.Instance.GameModeStarted += mode =>
                        {
                            Console.WriteLine($"game mode started: {mode.GetType().Name}");
                            MenuContextManager.Instance.ContextChange += context =>
                            {
                                if (context?.Handler == null) return;
                                menuShown = context.Handler.GetType().Name;
                                Console.WriteLine($"menu shown: {menuShown}");
                            };
                        };
                    }
                };
                boot.StepFinishedEvent += step => Console.WriteLine($"boot step finished: {step.Name}");
                boot.BootFinishedEvent += () => bootFinished = true;
            }));

            // The machine's keyboard and mouse, as the engine's input backend reports them.
            UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Keyboard>();
            UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Mouse>();
            input?.Connect();
            ScreenPrinter.Start();
            RacePrinter.Start();

            int ran = 0;
            Engine.Start(game, null, hook =>
            {
                ran++;
                Console.WriteLine($"load hook: {hook.DeclaringType.FullName}.{hook.Name}");
            });
            Console.WriteLine($"load hooks run: {ran}");
            PrintDefaultWorld();

            // What holds at the end of the run; when the game quits, read before the engine shuts down and destroys every object.
            bool finished = false;
            List<string> end = null;
            Func<List<string>> readEnd = () => End(boot, finished && bootFinished, maxFrames, menuShown, saveFolder, earlierSave);
            Application.quitting += () => end = readEnd();
            finished = Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return bootFinished && menuShown != null || Engine.QuitRequested; }, maxFrames);
            if (input != null) Engine.RunUntil(() => Time.frameCount > input.LastFrame + 60 || Engine.QuitRequested, input.LastFrame + 61);
            if (Engine.QuitRequested) Console.WriteLine($"quit: the game quit with exit code {Engine.ExitCode}; as it held before the quit:");
            foreach (string line in end ?? readEnd()) Console.WriteLine(line);
            return Engine.QuitRequested || bootFinished && menuShown != null ? Engine.ExitCode : 1;
        }

        static List<string> End(IBootSequence boot, bool bootFinished, int maxFrames, string menuShown, string saveFolder, bool earlierSave)
        {
            var lines = new List<string> { $"root manager ready: {RootManager.IsReady()}" };
            lines.Add(boot == null
                ? "boot sequence: missing from the root scene"
                : bootFinished ? "boot sequence: finished" : $"boot sequence: not finished after {maxFrames} frames");

            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                lines.Add($"scene loaded: {SceneManager.GetSceneAt(i).name}");
            }
            if (GameModeManager.HasInstance && GameModeManager.Instance.CurrentGameMode != null)
            {
                lines.Add($"game mode: {GameModeManager.Instance.CurrentGameMode.GetType().Name}");
            }
            lines.Add(menuShown != null ? $"menu: {menuShown}" : "menu: none shown");
            lines.Add(Save(saveFolder, earlierSave));
            if (Achievements.SaveLine() is string achievements) lines.Add(achievements);
            lines.AddRange(Career.CareerPrinter.Lines());
            return lines;
        }

        /// <summary>Whether the save was loaded from an earlier run or written anew: each run that loads the save
        /// counts one more analytics session in it.</summary>
        static string Save(string saveFolder, bool earlierSave)
        {
            Type manager = SceneFile.Find("Drasario.GCU3.Analytics.AnalyticsEventManager");
            object session = manager == null ? null : manager.GetProperty("SessionId")?.GetValue(UnityEngine.Object.FindObjectOfType(manager));
            return earlierSave
                ? $"save: loaded the save of an earlier run from {saveFolder} (analytics session {session})"
                : $"save: new save written to {saveFolder} (analytics session {session})";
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
