/*
 * Loads building prefabs through addressable loaders, spawns them from save data and hands them
 * back only after their graphics have finished loading. SpawnBuilding resolves the blueprint's
 * addressable reference, LoadBuilding loads the prefab, and the clone is set up from the save data
 * before the method waits on its current load operation. Every loader created is kept in one list
 * until Delete disposes them all.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.AddressablesHelpers;
using Drasario.Core.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using UnityEngine;

namespace Drasario.GCU3.Game.Building
{
    public sealed class BuildingSpawner : IDeletable
    {
        /// <summary>
        /// Holds one loader per LoadBuilding call; it is created lazily on the first load and set
        /// back to null by Delete, so the spawner can be used again afterwards.
        /// </summary>
        private System.Collections.Generic.List<AddressableLoader<GameObject>> _assetLoaders;

        public void Delete()
        {
            if (_assetLoaders != null)
            {
                foreach (AddressableLoader<GameObject> assetLoader in _assetLoaders)
                {
                    assetLoader.Dispose();
                }

                _assetLoaders.Clear();
                _assetLoaders = null;
            }
        }

        public async Task<IBuilding> SpawnBuilding(GCU3BuildingSaveData buildingSaveData)
        {
            AddressableReference buildingReference = BuildingHelper.GetAssetReference(buildingSaveData.BlueprintUID);

            IBuilding building = Object.Instantiate(await LoadBuilding(buildingReference));

            // Setup from save data runs before the wait below, so the load operation being awaited
            // is the one the building holds after _OnInstanciation.
            building._OnInstanciation(buildingSaveData);

            TaskCompletionSource<bool> graphicsLoadedCompletionSource = new TaskCompletionSource<bool>();

            // The handler unsubscribes itself so it runs once. TrySetResult ignores any later call
            // instead of throwing.
            void OnSpawnGraphicsLoaded(IAsyncOperation operation)
            {
                operation.Done -= OnSpawnGraphicsLoaded;
                graphicsLoadedCompletionSource.TrySetResult(true);
            }

            building.CurrentLoadOperation.Done += OnSpawnGraphicsLoaded;

            // Completes only when the building's current load operation raises Done.
            await graphicsLoadedCompletionSource.Task;

            return building;

        }

        private async Task<IBuilding> LoadBuilding(AddressableReference addressableReference)
        {
            _assetLoaders ??= new System.Collections.Generic.List<AddressableLoader<GameObject>>();

            // The loader is keyed by the string form of the reference's runtime key. It is added
            // to the list before loading starts, so Delete can dispose it even if the load is
            // still running.
            AddressableLoader<GameObject> assetLoader = new AddressableLoader<GameObject>(addressableReference.RuntimeKey.ToString());
            _assetLoaders.Add(assetLoader);

            assetLoader.TryLoadAsset();

            await assetLoader.LoadingHandle.Task;

            // Returns the IBuilding component of the loaded prefab asset, not an instance;
            // SpawnBuilding clones it.
            return assetLoader.LoadingHandle.Result.GetComponent<IBuilding>();
        }
    }
}
