using System.IO;
using System.Threading.Tasks;
using Drasario.Core.FileSystem;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The database manager keeps the database it loaded in the persistent folder and reads it
    /// back on the next launch of the same build.
    /// </summary>
    [Collection("Engine")]
    public class DatabaseLoadingTests
    {
        private static DatabaseManager NewManager()
        {
            Engine.Reset();
            var go = new GameObject("Database");
            go.AddComponent<FileSynchronizer>();
            return go.AddComponent<DatabaseManager>();
        }

        private static void Load(DatabaseManager manager)
        {
            Task loading = manager.LoadingOperation();
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return loading.IsCompleted; }, 5000));
            Assert.Null(loading.Exception);
        }

        private static void FirstLaunch()
        {
            string path = DatabaseManager.GetPersistentDatabaseFilePath();
            if (File.Exists(path)) File.Delete(path);
            PlayerPrefs.DeleteAll();
            Load(NewManager());
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void NextLaunchReadsTheDatabaseKeptByTheFirst()
        {
            FirstLaunch();

            DatabaseManager manager = NewManager();
            Load(manager);

            Assert.False(manager.IsDatabaseCorrupt);
            Assert.True(manager.IsDatabaseLoaded);
            Assert.Equal("1.0.0", manager.Database.ClientVersion);
        }

        [Fact]
        public void BrokenKeptDatabaseFallsBackToThePackage()
        {
            FirstLaunch();
            File.WriteAllBytes(DatabaseManager.GetPersistentDatabaseFilePath(), new byte[] { 1, 2, 3, 4, 5 });

            DatabaseManager manager = NewManager();
            Load(manager);

            // Nothing readable in the persistent folder and no catalog to read the package with.
            Assert.True(manager.IsDatabaseCorrupt);
            // The database is written again, so the launch after this one reads a sound file.
            Assert.True(new FileInfo(DatabaseManager.GetPersistentDatabaseFilePath()).Length > 5);
        }

        [Fact]
        public void ShippedDatabaseFileReadsAsADatabase()
        {
            // StreamingAssets/Configs/Database/Database.db at the root of the project.
            var dir = new DirectoryInfo(System.AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "StreamingAssets", "Configs", "Database", "Database.db")))
                dir = dir.Parent;
            Assert.NotNull(dir);
            byte[] shipped = File.ReadAllBytes(Path.Combine(dir.FullName, "StreamingAssets", "Configs", "Database", "Database.db"));

            NewManager();
            var deserializer = new DatabaseAsyncDeserializer(shipped);
            deserializer.Deserialize();

            Assert.NotNull(deserializer.Database);
            Assert.Equal(0, deserializer.Database.Version);
            Assert.True(deserializer.Database.IsLoaded());
        }
    }
}
