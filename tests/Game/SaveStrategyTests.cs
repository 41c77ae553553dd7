using System.IO;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.Core.Savegame;
using Drasario.Game.Save;
using Drasario.GCU3.Game.Boot;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Game
{
    /// <summary>
    /// The boot's save job: the save boot step mounts, inits and starts the game's save strategy with its
    /// settings asset as the player builds it; its modules write under the persistent data path and the
    /// next run loads what was written.
    /// </summary>
    [Collection("Engine")]
    public class SaveStrategyTests
    {
        private static void Run(Task task)
        {
            // File work runs off the main thread: each frame waits a moment for it, as real frames take time.
            Assert.True(Engine.RunUntil(() => { if (!task.IsCompleted) System.Threading.Thread.Sleep(1); return task.IsCompleted; }, 600));
            task.GetAwaiter().GetResult();
        }

        /// <summary>A launch up to the boot's save step: the root scene as the player builds it, its boot sequence
        /// held back so that its steps run here one by one: the database, then the save. The strategy stays from
        /// one launch to the next (its modules' Delete closes encoders that only a save opens): each launch
        /// makes new modules that read the disk.</summary>
        private static GCU3FreePlayEngineDistanceSaveModule Launch()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            Drasario.Player.Assets.Register();
            Behaviour bootSequence = null;
            Engine.RegisterScene(Project.RootManagerScenePath, scene => Drasario.Player.RootScene.Build(boot =>
            {
                bootSequence = (Behaviour)boot;
                bootSequence.enabled = false;
            }));
            Engine.Start(typeof(RootManager).Assembly);
            Assert.True(Engine.RunUntil(() => bootSequence != null, 600));
            Run(new DatabaseLoadingStep().Process());
            Run(new GCU3SaveBootStep().Process());
            Assert.Equal(SaveStrategy.State.Started, GCU3SaveStrategy.Instance.CurrentState);
            Assert.Same(GCU3SaveStrategy.Instance, SaveStrategy.Instance);
            return GCU3SaveStrategy.Instance.GetModule<GCU3FreePlayEngineDistanceSaveModule>();
        }

        [Fact]
        public void BootSavesUnderPersistentDataAndNextRunLoadsIt()
        {
            if (Directory.Exists(Application.persistentDataPath)) Directory.Delete(Application.persistentDataPath, true);
            PlayerPrefs.DeleteAll();
            UniqueId engine = UniqueId.Parse("7");

            // First run: nothing on disk, each module starts fresh and writes its save at once.
            GCU3FreePlayEngineDistanceSaveModule distances = Launch();
            Assert.True(File.Exists(Path.Combine(Application.persistentDataPath, "Player.bin")));
            distances.FreePlayEngineDistanceSaveData.SetEngineDistance(engine, 1500f);
            Task<bool> save = distances.TrySave();
            Run(save);
            Assert.True(save.Result);

            // Second run: new modules find the files and load what the first run wrote.
            distances = Launch();
            Assert.True(distances.FreePlayEngineDistanceSaveData.TryGetEngineDistance(engine, out float distance));
            Assert.Equal(1500f, distance);
        }

        [Fact]
        public void SaveBeforeAnyLoadWritesWhereLoadReads()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter.Instance.Delete("OnBoarding.json");
            Run(SavegameWriter.Instance.MountAsync());

            var module = new GCU3OnBoardingSaveModule(GCU3SaveStrategy.Instance);
            Task<bool> first = module.TrySave();
            Run(first);
            // The encoder stays open between saves; the second writes one document, not two.
            Task<bool> second = module.TrySave();
            Run(second);
            Task<bool> load = module.TryLoad();
            Run(load);
            Assert.True(first.Result && second.Result && load.Result);
            module.Delete();
        }
    }
}
