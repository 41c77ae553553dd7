using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Boot;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Core.Savegame;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The core boot path: a boot sequence on a scene object runs its steps in order (main thread,
    /// database loading, save mounting, system of units) and reports them as it goes.
    /// </summary>
    [Collection("Engine")]
    public class BootSequenceTests
    {
        // Stands for the game's GCU3BootSequence, still left out (LeftOut.props): its core steps.
        private sealed class CoreBootSequence : IBootSequence
        {
            private List<IBootStep> _steps;

            protected override List<IBootStep> StepQueue => _steps;

            protected override void Awake()
            {
                base.Awake();
                _steps = new List<IBootStep>
                {
                    new SetMainThreadStep(),
                    new DatabaseLoadingStep(),
                    new MountSaveStep(),
                    new SetupSystemOfUnitsStep(),
                };
            }
        }

        private static void ForgetPreviousRuns()
        {
            string database = DatabaseManager.GetPersistentDatabaseFilePath();
            if (File.Exists(database)) File.Delete(database);
            PlayerPrefs.DeleteAll();
        }

        [Fact]
        public void BootRunsEveryStepInOrderThenWritesTheDatabaseAndMountsTheSave()
        {
            Engine.Reset();
            ForgetPreviousRuns();
            var boot = new GameObject("Boot");
            boot.AddComponent<FileSynchronizer>();
            var databaseManager = boot.AddComponent<DatabaseManager>();
            DatabaseLoadingTests.AddRootSceneCatalogs(databaseManager);
            SystemOfUnits.CurrentSystem = default;
            var sequence = boot.AddComponent<CoreBootSequence>();

            var started = new List<string>();
            var finished = new List<string>();
            bool bootFinished = false;
            sequence.StepStartedEvent += step => started.Add(step.Name);
            sequence.StepFinishedEvent += step => finished.Add(step.Name);
            sequence.BootFinishedEvent += () => bootFinished = true;

            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return sequence.IsFinished && SavegameWriter.IsMounted; }, 5000));

            var names = new[] { "Set main thread for loggers", "Database loading", "Mount Save", "Setup system of units" };
            Assert.Equal(names, started);
            Assert.Equal(names, finished);
            Assert.True(bootFinished);
            Assert.Null(sequence.CurrentStep);
            Assert.Equal(1f, sequence.Progress);
            Assert.True(MainThread.IsOnMainThread());

            // The shipped database is read and written to the persistent folder for the next launch.
            Assert.False(databaseManager.IsDatabaseCorrupt);
            Assert.True(databaseManager.IsDatabaseLoaded);
            Assert.True(databaseManager.GetCatalog<LocalizationCatalog>().IsCatalogLoaded);
            Assert.True(File.Exists(DatabaseManager.GetPersistentDatabaseFilePath()));
            // The units follow the region of this machine.
            Assert.Equal(RegionInfo.CurrentRegion.IsMetric ? SpeedUnit.KMH : SpeedUnit.MPH, SystemOfUnits.CurrentSystem.DefaultSpeedUnit);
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
