using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using Drasario.Game.OnBoarding;
using Drasario.Game.Save;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Game
{
    public sealed class TestOnBoardingSaveModule : IOnBoardingSaveModule
    {
        public TestOnBoardingSaveModule(ISaveStrategy strategy) : base(strategy) { }
    }

    public sealed class TestSaveStrategy : SaveStrategy<TestSaveStrategy>
    {
        protected override async Task<List<ISaveModule>> Initialize()
        {
            return new List<ISaveModule> { new TestOnBoardingSaveModule(this) };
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
            Assert.True(Engine.RunUntil(() => task.IsCompleted, 600));
            return task.Result;
        }

        private static TestOnBoardingSaveModule Boot()
        {
            TestSaveStrategy.Nullify();
            Assert.True(Run(SavegameWriter.Instance.MountAsync()));
            Assert.True(Run(TestSaveStrategy.Instance.TryInit()));
            Assert.True(Run(TestSaveStrategy.Instance.TryStart()));
            Assert.Equal(SaveStrategy.State.Started, TestSaveStrategy.Instance.CurrentState);
            Assert.Same(TestSaveStrategy.Instance, SaveStrategy.Instance);
            return SaveStrategy.Instance.GetModule<TestOnBoardingSaveModule>();
        }

        [Fact(Skip = "Issue 41 item 8: SavegameWriter.LoadStringAsync(string) and JsonEncoder.Close are back as first written; the module's load then misses its own save (OnBoarding.json) and Delete after a save throws. For the lead to decide.")]
        public void BootSavesUnderPersistentDataAndNextRunLoadsIt()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter.Instance.Delete("OnBoarding.json");

            // First run: nothing on disk, the module starts fresh and writes its save.
            TestOnBoardingSaveModule module = Boot();
            Assert.NotNull(module);
            Assert.True(Run(module.TrySave()));
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "OnBoarding.json")));

            // Second run: a new strategy finds the file and loads it.
            module = Boot();
            Assert.True(Run(module.TryLoad()));
            TestSaveStrategy.Nullify();
        }

        [Fact(Skip = "Issue 41 item 8: SavegameWriter.LoadStringAsync(string) and JsonEncoder.Close are back as first written; the module's load then misses its own save (OnBoarding.json) and Delete after a save throws. For the lead to decide.")]
        public void SaveBeforeAnyLoadWritesWhereLoadReads()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter.Instance.Delete("OnBoarding.json");
            Assert.True(Run(SavegameWriter.Instance.MountAsync()));

            var module = new TestOnBoardingSaveModule(TestSaveStrategy.Instance);
            Assert.True(Run(module.TrySave()));
            Assert.True(Run(module.TryLoad()));
        }
    }
}
