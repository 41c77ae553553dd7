using System.IO;
using System.Threading.Tasks;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Game.OnBoarding;
using Drasario.GCU3.Catalogs;
using Drasario.Player;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Drasario.Tests.Core
{
    /// <summary>
    /// The database manager, holding the catalogs of the root scene, reads the shipped database
    /// (StreamingAssets/Configs/Database/Database.db) on the first launch, keeps it in the
    /// persistent folder and reads it back on the next launch of the same build.
    /// </summary>
    [Collection("Engine")]
    public class DatabaseLoadingTests
    {
        private static DatabaseManager NewManager()
        {
            Engine.Reset();
            var go = new GameObject("Database");
            go.AddComponent<FileSynchronizer>();
            DatabaseManager manager = go.AddComponent<DatabaseManager>();
            // The catalogs that the root scene's database manager holds.
            foreach (var catalog in RootScene.Catalogs) manager.Catalogs.Add((ICatalog)SceneFile.Asset(catalog.type));
            return manager;
        }

        private static void AssertHoldsTheShippedCatalogs(DatabaseManager manager)
        {
            Assert.False(manager.IsDatabaseCorrupt);
            Assert.True(manager.IsDatabaseLoaded);
            // Each catalog gets its data from the file: the configurations, English, the onboarding's one container, the two
            // countries of the performance shops, the story, eight races, the vehicles.
            LocalizationCatalog localization = manager.GetCatalog<LocalizationCatalog>();
            Assert.True(localization.IsCatalogLoaded);
            Assert.NotNull(localization.Data.Configuration);
            Assert.Equal(new[] { "eng" }, localization.LoadedLanguages);
            OnBoardingCatalog onBoarding = manager.GetCatalog<OnBoardingCatalog>();
            Assert.True(onBoarding.IsCatalogLoaded);
            Assert.Equal(Drasario.Player.OnBoardingData.Container, (int)Assert.Single(onBoarding.Data.Configuration.ConstructContainerOrderedList()).UniqueId);
            CountryCatalog countries = manager.GetCatalog<CountryCatalog>();
            Assert.True(countries.IsCatalogLoaded);
            Assert.Equal(new[] { countries.Data.Configuration.FranceCountryDescriptionUid, countries.Data.Configuration.JapanCountryDescriptionUid },
                countries.Data.Descriptions.ConvertAll(country => country.UniqueId));
            Assert.True(manager.GetCatalog<StoryCatalog>().IsCatalogLoaded);
            // The free play's races (the classic race, one of each other mode, the highway race) and the story's race in Japan,
            // the first a classic race on a track whose topology is in France.
            Assert.Equal(8, manager.GetCatalog<RacesCatalog>().Data.Descriptions.Count);
            RaceDescription race = manager.GetCatalog<RacesCatalog>().Data.Descriptions[0];
            TrackDescription track = manager.GetCatalog<TracksCatalog>().Data.GetDescription(race.TrackUID);
            Assert.Equal(countries.Data.Configuration.FranceCountryDescriptionUid, manager.GetCatalog<TopologiesCatalog>().Data.GetDescription(track.Topology).CountryUniqueId);
            // The free play's two vehicles, each with its model, and the traffic's.
            Assert.Equal(3, manager.GetCatalog<Drasario.Racing.Catalogs.VehicleCatalog>().Data.Descriptions.Count);
        }

        private static void Load(DatabaseManager manager)
        {
            Task loading = manager.LoadingOperation();
            Assert.True(Engine.RunUntil(() => { System.Threading.Thread.Sleep(1); return loading.IsCompleted; }, 5000));
            Assert.Null(loading.Exception);
        }

        private static DatabaseManager FirstLaunch()
        {
            string path = DatabaseManager.GetPersistentDatabaseFilePath();
            if (File.Exists(path)) File.Delete(path);
            PlayerPrefs.DeleteAll();
            DatabaseManager manager = NewManager();
            Load(manager);
            Assert.True(File.Exists(path));
            return manager;
        }

        [Fact]
        public void FirstLaunchReadsTheShippedDatabase()
        {
            AssertHoldsTheShippedCatalogs(FirstLaunch());
        }

        [Fact]
        public void NextLaunchReadsTheDatabaseKeptByTheFirst()
        {
            DatabaseManager first = FirstLaunch();

            DatabaseManager manager = NewManager();
            Load(manager);

            AssertHoldsTheShippedCatalogs(manager);
            // Stamped when the first launch wrote it, not when the shipped file was made.
            Assert.Equal(first.Database.GenerationDate, manager.Database.GenerationDate);
        }

        [Fact]
        public void BrokenKeptDatabaseFallsBackToThePackage()
        {
            FirstLaunch();
            File.WriteAllBytes(DatabaseManager.GetPersistentDatabaseFilePath(), new byte[] { 1, 2, 3, 4, 5 });

            DatabaseManager manager = NewManager();
            Load(manager);

            // Nothing readable in the persistent folder: the shipped database is read instead and
            // written again, so the launch after this one reads a sound file.
            AssertHoldsTheShippedCatalogs(manager);
            Assert.True(new FileInfo(DatabaseManager.GetPersistentDatabaseFilePath()).Length > 5);
        }

        [Fact]
        public void EmptyKeptDatabaseFallsBackToThePackage()
        {
            FirstLaunch();
            File.WriteAllBytes(DatabaseManager.GetPersistentDatabaseFilePath(), new byte[0]);

            DatabaseManager manager = NewManager();
            Load(manager);

            AssertHoldsTheShippedCatalogs(manager);
            Assert.True(new FileInfo(DatabaseManager.GetPersistentDatabaseFilePath()).Length > 0);
        }
    }
}
