using System;
using System.Collections.Generic;
using System.IO;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.UI;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The game started as the player starts it, with a fresh save, up to the title screen's press-start menu (the boot
    /// that every test starting the game shares); the menu contexts the game focuses and the exceptions it logs are kept.
    /// </summary>
    public sealed class TitleScreenRun : IDisposable
    {
        public readonly List<string> Exceptions = new List<string>();
        public readonly List<string> Contexts = new List<string>();
        private readonly Application.LogCallback _onLog;
        private static AccountService.StandIn.AccountServer s_AccountServer;
        private Keyboard _keyboard;
        private Gamepad _gamepad;
        private Mouse _mouse;

        /// <param name="save">The data folder of an earlier run to start from (its files copied in), else a fresh save.</param>
        public TitleScreenRun(Action<Component> onBootSequence = null, string save = null)
        {
            // An earlier test's game ends as its process would (the game's quit handlers release its singletons).
            Application.Quit();
            Engine.Reset();
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            if (save != null) Copy(save, Application.persistentDataPath);
            _onLog = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception) Exceptions.Add(condition + "\n" + stackTrace);
            };
            Application.logMessageReceived += _onLog;
            Start(onBootSequence);
        }

        /// <summary>The game quits and starts again as a new run of the player (the save of this one kept), up to the press-start menu.</summary>
        public void NextRun()
        {
            Application.Quit();
            Engine.Reset();
            Start(null);
        }

        private void Start(Action<Component> onBootSequence)
        {
            // The devices of a player run (a fresh engine has none): the machine's keyboard and mouse, and a gamepad.
            _keyboard = InputSystem.AddDevice<Keyboard>();
            _mouse = InputSystem.AddDevice<Mouse>();
            _gamepad = InputSystem.AddDevice<Gamepad>();
            // A fresh engine is a fresh process for the game: its once-per-process start hook (the [StaticConstructor]
            // methods, e.g. the update manager's host object that drives the game's coroutines) runs again at start,
            // and the title screen's first start queues the press-start menu again.
            const System.Reflection.BindingFlags StaticField = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            typeof(StaticConstructorAttribute).GetField("_initialized", StaticField).SetValue(null, false);
            typeof(Drasario.GCU3.GameModes.TitleScreen.TitleScreenModule).GetField("_firstInitialization", StaticField).SetValue(null, true);
            // Nor does a fresh process run any of the earlier game's coroutines (the game's coroutine manager holds them).
            ((System.Collections.IList)typeof(CoroutineManager).GetField("_coroutines", StaticField).GetValue(null)).Clear();
            // Nor the AI manager of an earlier game's race (its worlds went with the engine's reset).
            typeof(Drasario.Ai.DOTS.IAiManager).GetField("_instance", StaticField).SetValue(null, null);
            IBootSequence boot = null;
            Drasario.Player.Assets.Register();
            Drasario.Player.TitleScreen.Register();
            // The account server's stand-in, as the player starts it (one for the test process, pointed at again by
            // each run, since other tests point the service's hosts at servers of their own).
            s_AccountServer ??= AccountService.StandIn.AccountServer.Start();
            UnityEngine.StandIn.WebAddressMap.Set(Drasario.GCU3.Network.UrlPaths.DORVOLIA_DOMAIN_NAME, s_AccountServer.Url);
            UnityEngine.StandIn.WebAddressMap.Set("https://accounts-service.example", s_AccountServer.Url);
            Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(component =>
            {
                boot = (IBootSequence)component;
                onBootSequence?.Invoke(component);
            }));
            Engine.Start(typeof(RootManager).Assembly);
            // The title screen waits for the music break after the splashes (real time), as the player does.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return boot != null && boot.IsFinished; }, 3000));
            // The title screen shows its press-start menu through the priority manager, once the game mode has started.
            Assert.True(Engine.RunUntil(() => MenuContextManager.Instance.FindContext(typeof(PressStartMenuContext)) != null, 600));
            MenuContextManager.Instance.ContextChange += context => Contexts.Add(context?.Handler?.GetType().Name);
            // A user presses start a moment after the menu shows.
            Engine.RunUntil(() => { System.Threading.Thread.Sleep(10); return false; }, 30);
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>Copies this run's data folder (its save) to a new temporary folder, which a later run can start from.</summary>
        public string KeepSave()
        {
            string folder = Path.Combine(Path.GetTempPath(), "drasario-save-" + Guid.NewGuid().ToString("N"));
            Copy(Application.persistentDataPath, folder);
            return folder;
        }

        /// <summary>Plays an input file of player/input/ as the player plays it (each line at its frame, real time passing), to 60 frames past its last line.</summary>
        public void Play(string name, Action eachFrame = null)
        {
            Drasario.Player.InputScript script = Drasario.Player.InputScript.Load(InputFile(name));
            script.Connect();
            RunUntil(() => { eachFrame?.Invoke(); return Time.frameCount > script.LastFrame + 60; }, script.LastFrame + 61);
        }

        /// <summary>Plays the lines of an input file of player/input/ that keep picks (by frame and the rest of the line), the
        /// first of them on the next frame and each other as far after it as in the file.</summary>
        public static void PlayLines(string name, Func<int, string, bool> keep)
        {
            var lines = new List<string>();
            int first = -1;
            foreach (string line in File.ReadAllLines(InputFile(name)))
            {
                string[] parts = line.Split(' ', 2);
                if (!int.TryParse(parts[0], out int frame) || !keep(frame, parts[1])) continue;
                if (first < 0) first = frame;
                lines.Add($"{frame - first + Time.frameCount + 1} {parts[1]}");
            }
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            Drasario.Player.InputScript.Load(file).Connect();
            File.Delete(file);
        }

        private static string InputFile(string name)
        {
            string path = null;
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); path == null || !File.Exists(path); dir = dir.Parent)
                path = Path.Combine(dir.FullName, "player", "input", name);
            return path;
        }

        /// <summary>Presses a key of the keyboard (its control name, as an input file names it) for a frame, as a user does.</summary>
        public void Key(string control) => TitleScreenMenusTests.Press(control);

        /// <summary>Presses a control of the gamepad for a frame.</summary>
        public void Gamepad(string control) => TitleScreenMenusTests.Press(control, "gamepad");

        /// <summary>Runs frames (real time passing, as the account requests and the flow's ticks need) until the condition holds.</summary>
        public bool RunUntil(Func<bool> condition, int frames = 1500) =>
            Engine.RunUntil(() => { System.Threading.Thread.Sleep(2); return condition(); }, frames);

        public T Focused<T>() where T : class => MenuContextManager.Instance.GetLastContext()?.Handler as T;

        public void Dispose()
        {
            Application.logMessageReceived -= _onLog;
            Application.Quit();
            // Its process ends, and the racing line containers it made with it.
            Drasario.RacingLine.DOTS.RacingLineDataContainersManager.Instance.Dispose();
            InputSystem.RemoveDevice(_keyboard);
            InputSystem.RemoveDevice(_gamepad);
            InputSystem.RemoveDevice(_mouse);
        }
    }
}
