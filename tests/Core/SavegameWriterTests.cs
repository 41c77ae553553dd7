/*
 * Checks SavegameWriter from a fresh singleton. Save reports NotMounted until MountAsync succeeds.
 * After that it writes and overwrites, reads back, reports NoFile for a missing path, and deletes.
 * A second test saves under a name without an extension. Async results are awaited by running
 * engine frames.
 */
using System.Threading.Tasks;
using Drasario.Core.Savegame;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// Saves go to the folder under the persistent data path once the save is mounted, and not
    /// before.
    /// </summary>
    [Collection("Engine")]
    public class SavegameWriterTests
    {
        /// <summary>
        /// Runs frames until the task completes, within the limit of 5000, and fails the test
        /// otherwise before reading Result.
        /// </summary>
        private static T Run<T>(Task<T> task)
        {
            // File reads finish in real time, on another thread: frames wait for them.
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return task.IsCompleted; }, 5000));
            return task.Result;
        }

        [Fact]
        public void SaveIsRefusedUntilMountedThenReadsBack()
        {
            Engine.Reset();
            // Dropping the previous instance makes Instance build a new, unmounted writer.
            SavegameWriter.Nullify();
            SavegameWriter writer = SavegameWriter.Instance;

            Assert.Equal(SaveResult.NotMounted, writer.Save("{}", "core-tests/slot.json"));

            Assert.True(Run(writer.MountAsync()));
            Assert.Equal(SaveResult.Success, writer.Save("{\"money\":12}", "core-tests/slot.json"));
            // A shorter save replaces the whole content.
            Assert.Equal(SaveResult.Success, writer.Save("{}", "core-tests/slot.json"));

            StringAsyncLoadResult loaded = Run(writer.LoadStringAsync("core-tests/slot.json"));
            Assert.Equal(LoadResult.Success, loaded.LoadResult);
            Assert.Equal("{}", loaded.LoadOutput);

            // A path never saved reads as NoFile rather than as an error.
            Assert.Equal(LoadResult.NoFile, Run(writer.LoadStringAsync("core-tests/none")).LoadResult);

            writer.Delete("core-tests/slot.json");
            // After Delete the slot no longer counts as a save.
            Assert.False(writer.HasSave("core-tests/slot.json"));
        }

        [Fact]
        public void TextSavedWithoutExtensionLoadsBackAsync()
        {
            Engine.Reset();
            SavegameWriter.Nullify();
            SavegameWriter writer = SavegameWriter.Instance;
            Assert.True(Run(writer.MountAsync()));

            Assert.Equal(SaveResult.Success, writer.Save("{\"money\":7}", "core-tests/plain"));
            StringAsyncLoadResult loaded = Run(writer.LoadStringAsync("core-tests/plain"));
            Assert.Equal(LoadResult.Success, loaded.LoadResult);
            Assert.Equal("{\"money\":7}", loaded.LoadOutput);

            writer.Delete("core-tests/plain");
        }
    }
}
