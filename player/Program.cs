// The start: does the engine's part and no more. It registers the root scene (built in code, as
// the scene file would hold it), runs the load hooks in the engine's order (the game's own start,
// RootManager.OnGameLoad, loads the root scene), then runs frames of the player loop until the boot
// sequence has finished, printing each boot step and where the game goes after it.
using System;
using System.Reflection;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int maxFrames = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 3000;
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

            int ran = 0;
            Engine.Start(game, null, hook =>
            {
                ran++;
                Console.WriteLine($"load hook: {hook.DeclaringType.FullName}.{hook.Name}");
            });
            Console.WriteLine($"load hooks run: {ran}");

            bool finished = Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return bootFinished || Engine.QuitRequested; }, maxFrames);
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
    }
}
