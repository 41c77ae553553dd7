using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Boot;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The game's start: RootManager.OnGameLoad loads the root scene (as the player registers it), whose
    /// GCU3BootSequence runs every step in order, the last one starting the title screen game mode, which
    /// shows its press-start menu; the save is written to the persistent folder for the next launch.
    /// </summary>
    [Collection("Engine")]
    public class BootSequenceTests
    {
        private static readonly string[] GameBootSteps =
        {
            "Set main thread for loggers", "Database loading", "BlobAssetBootStep", "Store", "GCU3StoreSignInBootStep",
            "GCU3SaveBootStep", "SplashScreensStep", "PersistentPanelsLoaderBootStep", "OnBoarding Initialize Game", "Start game",
        };

        [Fact]
        public void GameBootsThroughEveryStepToTheTitleScreenMenu()
        {
            Engine.Reset();
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            var exceptions = new List<string>();
            Application.LogCallback onLog = (condition, stackTrace, type) =>
            {
                if (type == LogType.Exception) exceptions.Add(condition + "\n" + stackTrace);
            };
            Application.logMessageReceived += onLog;
            try
            {
                IBootSequence boot = null;
                var started = new List<string>();
                var finished = new List<string>();
                Drasario.Player.Assets.Register();
                Drasario.Player.TitleScreen.Register();
                Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(component =>
                {
                    boot = (IBootSequence)component;
                    boot.StepStartedEvent += step => started.Add(step.Name);
                    boot.StepFinishedEvent += step => finished.Add(step.Name);
                }));
                InputSystem.AddDevice<Keyboard>();
                Engine.Start(typeof(RootManager).Assembly);
                // The title screen waits for the music break after the splashes (real time), as the player does.
                Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return boot != null && boot.IsFinished; }, 3000));
                // The title screen shows its press-start menu through the priority manager, once the game mode has started.
                Assert.True(Engine.RunUntil(() => MenuContextManager.Instance.FindContext(typeof(PressStartMenuContext)) != null, 600));

                Assert.IsType<GCU3BootSequence>(boot);
                Assert.Equal(GameBootSteps, started);
                Assert.Equal(GameBootSteps, finished);
                Assert.IsType<TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
                Assert.IsType<PressStartMenu>(MenuContextManager.Instance.FindContext(typeof(PressStartMenuContext)).Handler);
                Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Player.bin")));
                Assert.Empty(exceptions);
            }
            finally
            {
                Application.logMessageReceived -= onLog;
            }
        }

        private sealed class FailingStep : IBootStep
        {
            public FailingStep() : base("Failing") { }
            protected override async Task InternalProcess()
            {
                await Task.Yield();
                throw new InvalidOperationException("step failed");
            }
        }

        private sealed class MarkStep : IBootStep
        {
            public MarkStep(string name) : base(name) { }
            protected override Task InternalProcess() => Task.CompletedTask;
        }

        private sealed class FailingBootSequence : IBootSequence
        {
            private List<IBootStep> _steps;
            protected override List<IBootStep> StepQueue => _steps;
            protected override void Awake()
            {
                base.Awake();
                _steps = new List<IBootStep> { new MarkStep("Before"), new FailingStep(), new MarkStep("After") };
            }
        }

        [Fact]
        public void FailingStepStopsTheBoot()
        {
            Engine.Reset();
            var sequence = new GameObject("Boot").AddComponent<FailingBootSequence>();
            var finished = new List<string>();
            sequence.StepFinishedEvent += step => finished.Add(step.Name);

            Engine.RunFrames(30);

            Assert.Equal(new[] { "Before" }, finished);
            Assert.False(sequence.IsFinished);
            Assert.Equal("Failing", sequence.CurrentStep.Name);
            Assert.False(sequence.CurrentStep.IsDone);
        }
    }
}
