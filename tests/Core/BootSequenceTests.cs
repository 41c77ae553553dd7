/*
 * Boots the game through TitleScreenRun, records the name of each step started and finished
 * through the sequence's events, and compares both lists with the expected order. A second test
 * uses a three-step sequence whose middle step throws, and checks that the sequence stops on that
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Drasario.Core.Boot;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Game.Boot;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.UI;
using Drasario.Tests.GCU3UI;
using UnityEngine;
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
        /// <summary>
        /// Both the started and the finished lists must equal this sequence exactly, in this order.
        /// </summary>
        private static readonly string[] GameBootSteps =
        {
            "Set main thread for loggers", "Database loading", "BlobAssetBootStep", "Store", "GCU3StoreSignInBootStep",
            "GCU3SaveBootStep", "SplashScreensStep", "PersistentPanelsLoaderBootStep", "OnBoarding Initialize Game", "Start game",
        };

        [Fact]
        public void GameBootsThroughEveryStepToTheTitleScreenMenu()
        {
            IBootSequence boot = null;
            var started = new List<string>();
            var finished = new List<string>();
            // The callback receives the boot component, so the handlers are attached in time to
            // record every step. The run is disposed at the end of the test.
            using var run = new TitleScreenRun(component =>
            {
                boot = (IBootSequence)component;
                boot.StepStartedEvent += step => started.Add(step.Name);
                boot.StepFinishedEvent += step => finished.Add(step.Name);
            });

            Assert.IsType<GCU3BootSequence>(boot);
            Assert.Equal(GameBootSteps, started);
            Assert.Equal(GameBootSteps, finished);
            Assert.IsType<TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
            Assert.IsType<PressStartMenu>(MenuContextManager.Instance.FindContext(typeof(PressStartMenuContext)).Handler);
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Player.bin")));
            // Beyond the checks above, no exception may have been recorded during the run.
            Assert.Empty(run.Exceptions);
        }

        private sealed class FailingStep : IBootStep
        {
            public FailingStep() : base("Failing") { }
            /// <summary>
            /// The yield moves the throw past the first await, so the step fails from a
            /// continuation rather than synchronously.
            /// </summary>
            protected override async Task InternalProcess()
            {
                await Task.Yield();
                throw new InvalidOperationException("step failed");
            }
        }

        private sealed class MarkStep : IBootStep
        {
            public MarkStep(string name) : base(name) { }
            /// <summary>
            /// Completes at once.
            /// </summary>
            protected override Task InternalProcess() => Task.CompletedTask;
        }

        private sealed class FailingBootSequence : IBootSequence
        {
            private List<IBootStep> _steps;
            protected override List<IBootStep> StepQueue => _steps;
            /// <summary>
            /// The steps are created after base.Awake and handed out through StepQueue in the order
            /// Before, Failing, After.
            /// </summary>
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

            // Thirty frames are enough for the steps that can complete.
            Engine.RunFrames(30);

            // After never finishes, since the boot stops at the failed step.
            Assert.Equal(new[] { "Before" }, finished);
            Assert.False(sequence.IsFinished);
            Assert.Equal("Failing", sequence.CurrentStep.Name);
            // The failed step stays current and is not marked done.
            Assert.False(sequence.CurrentStep.IsDone);
        }
    }
}
