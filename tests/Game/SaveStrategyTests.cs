using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using Drasario.Game.Save;
using Drasario.GCU3.Game.Save;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Game
{
    // Stands for the game's GCU3SaveStrategy, still left out (LeftOut.props): its onboarding module.
    public sealed class TestSaveStrategy : SaveStrategy<TestSaveStrategy>
    {
        protected override async Task<List<ISaveModule>> Initialize()
        {
            return new List<ISaveModule> { new GCU3OnBoardingSaveModule(this) };
        }
    }

    /// <summary>
    /// The boot's save job: mount, init and start the strategy; its modules write under the
    /// persistent data path and the next run loads what was written.
    /// </summary>
    [Collection("Engine")]
    public class SaveStrategyTests
    {
        private static T Run<T>(Task<T> task)
        {
            // File work runs off the main thread: each frame waits a moment for it, as real frames take time.
            Assert.True(Engine.RunUntil(() => { if (!task.IsCompleted) System.Threading.Thread.Sleep(1); return task.IsCompleted; }, 600));
            return task.Result;
        }

        private static GCU3OnBoardingSaveModule Boot()
        {
            TestSaveStrategy.Nullify();
            Assert.True(Run(SavegameWriter.Instance.MountAsync()));
            Assert.True(Run(TestSaveStrategy.Instance.TryInit()));
            Assert.True(Run(TestSaveStrategy.Instance.TryStart()));
            Assert.Equal(SaveStrategy.State.Started, TestSaveStrategy.Instance.CurrentState);
            Assert.Same(TestSaveStrategy.Instance, SaveStrategy.Instance);
            return SaveStrategy.Instance.GetModule<GCU3OnBoardingSaveModule>();
        }

        [Fact]
        public void BootSavesUnderPersistentDataAndNextRunLoadsIt()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter.Instance.Delete("OnBoarding.json");

            // First run: nothing on disk, the module starts fresh and writes its save.
            GCU3OnBoardingSaveModule module = Boot();
            Assert.NotNull(module);
            Assert.True(Run(module.TrySave()));
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "OnBoarding.json")));

            // Second run: a new strategy finds the file and loads it. The module saves before the
            // strategy deletes it: Delete closes an encoder that a save has opened.
            module = Boot();
            Assert.True(Run(module.TryLoad()));
            Assert.True(Run(module.TrySave()));
            TestSaveStrategy.Nullify();
        }

        [Fact]
        public void SaveBeforeAnyLoadWritesWhereLoadReads()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter.Instance.Delete("OnBoarding.json");
            Assert.True(Run(SavegameWriter.Instance.MountAsync()));

            var module = new GCU3OnBoardingSaveModule(TestSaveStrategy.Instance);
            Assert.True(Run(module.TrySave()));
            // The encoder stays open between saves; the second writes one document, not two.
            Assert.True(Run(module.TrySave()));
            Assert.True(Run(module.TryLoad()));
            module.Delete();
        }
    }
}
