/*
 * During game mode pre-start, queues an operation that finds the race's topology and picks the
 * weather prefab for the race's weather. It loads that prefab through an addressable loader and
 * instantiates it under the first ordinary root object of the active scene. Only IGCU3Race races
 * get weather. A missing topology, prefab or load is logged and leaves the race without weather.
 * Delete destroys the instance and disposes the loader.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Race;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasario.GCU3.RaceMode
{
    public sealed class RaceWeatherLoaderModule : IGameModeModule
    {
        private IRace _race;
        private GameObject _weatherInstance;
        private AddressableLoader<GameObject> _loader;

        public AddressableLoader<GameObject> Loader => _loader;

        public RaceWeatherLoaderModule(IGameMode gameMode, IRace race)
            : base(gameMode)
        {
            _race = race;
        }

        public override void Delete()
        {
            _race = null;
            if (_weatherInstance != null)
            {
                Object.Destroy(_weatherInstance);
                _weatherInstance = null;
            }

            _loader?.Dispose();
            _loader = null;

            base.Delete();
        }

        public override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // Races that are not IGCU3Race queue no operation, so they load no weather.
            if (_race is not IGCU3Race gcu3Race)
                return;

            // The async task is wrapped as a coroutine so it can join the other operations
            // collected during pre-start under a readable name.
            IAsyncOperation loadingOperation = new IAsyncOperation(LoadWeather(gcu3Race).AsCoroutine(), "Weather Loading");
            gameModeRequiredOperations.AddOperation(loadingOperation);
        }

        private async Task LoadWeather(IGCU3Race race)
        {
            TopologyDescription topology = GCU3RaceModeHelpers.GetRaceTopology(race);
            if (topology == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>($"No topology could be found for race {race}. Hence no weather can be loaded.", GameMode);
                return;
            }

            if (!topology.TryGetWeatherPrefab(race.Weather, out var prefabReference))
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>($"Topology {topology} has no weather prefab for requested weather {race.Weather}. Ca va être tout noir.", GameMode);
                return;
            }

            // The loader is stored before loading is tried, so Delete disposes it even when the
            // load then fails.
            _loader = new(prefabReference.RuntimeKey as string);
            if (!_loader.TryLoadAsset())
            {
                IDrasarioLogger.LogError<GCU3Tags.Loading>($"Weather addressable reference {prefabReference} could not be loaded, there might be an issue with the addressables.", GameMode);
                return;
            }

            GameObject weatherPrefab = await _loader.LoadingHandle.Task;
            // If no root qualifies, the parent is null, and Unity places the weather at the scene
            // root.
            _weatherInstance = Object.Instantiate(weatherPrefab, GetActiveSceneRootObject());
        }

        private Transform GetActiveSceneRootObject()
        {
            Scene currentScene = SceneManager.GetActiveScene();
            // Example: a root with HideFlags.None masks to 0 and is returned. A root with DontSave
            // masks to a nonzero value and is passed over.
            foreach (GameObject obj in currentScene.GetRootGameObjects())
            {
                // tiny gross way to check if the object is not a special/debug one
                if (((int)obj.hideFlags & (int)(HideFlags.HideInHierarchy | HideFlags.DontSave)) == 0)
                    return obj.transform;
            }

            // Reached when the scene has no roots or every root carries one of the two flags.
            return null;
        }
    }
}
