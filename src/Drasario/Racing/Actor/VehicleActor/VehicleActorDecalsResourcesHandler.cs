/*
 * Keeps a vehicle's decal textures in two Addressables collections: a preload list filled from the
 * save data, and a dictionary of loaders keyed by decal target. PreloadAllAssets has the decals
 * provider walk the save data and call back AddDecalToPreload for each path, then starts loading
 * that list. UpdateDecals syncs the dictionary with a customization module, LoadAllAssets awaits
 * it and GetDecalTexture reads from it. Delete releases both collections and drops the dictionary,
 * so it must be the last call.
 */
using Drasario.Racing.Catalogs;
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core.AddressablesHelpers;
using Drasario.Racing.Vehicle.Save;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorDecalsResourcesHandler : IVehicleActorResourcesHandler
	{
        private VehicleSaveData _vehicleSaveData = null;
        private VehicleDecalsResourcesProvider _decalsResourcesProvider = null;
        private AddressableLoaderList<Texture> _decalsPreloadingData = null;
        private AddressableLoaderDictionary<int, Texture> _decalsLoadingData = null;
        /// <summary>
        /// Initial capacity for both the preload list and the loading dictionary; the constructor's
        /// default is 16.
        /// </summary>
        private int _decalsCapacity = 0;

        public VehicleDecalsResourcesProvider DecalsResourcesProvider => _decalsResourcesProvider;
        public AddressableLoaderDictionary<int, Texture> DecalsLoadingData => _decalsLoadingData;

        public VehicleActorDecalsResourcesHandler(VehicleSaveData vehicleSaveData, int decalsCapacity = 16) : base(vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;
            _decalsResourcesProvider = new VehicleDecalsResourcesProvider();
            _decalsLoadingData = new AddressableLoaderDictionary<int, Texture>(decalsCapacity);
            _decalsCapacity = decalsCapacity;
        }

        public override void Delete()
        {
            _vehicleSaveData = null;
            _decalsResourcesProvider = null;

            if (_decalsPreloadingData != null)
            {
                _decalsPreloadingData.ReleaseAllAssets();
                _decalsPreloadingData = null;
            }

            if (_decalsLoadingData != null)
            {
                _decalsLoadingData.ReleaseAllAssets();
                _decalsLoadingData = null;
            }
        }

        public override void PreloadAllAssets()
        {
            StartToPreloadResources();
        }

        /// <summary>
        /// The preload list is created on first use, so it stays null until the provider queues a
        /// path.
        /// </summary>
        public void AddDecalToPreload(string assetId)
        {
            if (_decalsPreloadingData == null)
            {
                _decalsPreloadingData = new AddressableLoaderList<Texture>(_decalsCapacity);
            }
            _decalsPreloadingData.Add(new AddressableLoader<Texture>(assetId));
        }

        /// <summary>
        /// Releases the preloaded textures but keeps the list and its loaders.
        /// </summary>
        public void UnloadPreloadedResources()
        {
            if (_decalsPreloadingData != null)
            {
                _decalsPreloadingData.ReleaseAllAssets();
            }
        }

        public override async Task LoadAllAssets()
        {
            await _decalsLoadingData.LoadAllAssets();
        }

        public override void UnloadAllAssets()
        {
            UnloadPreloadedResources();
            ReleaseCurrentDecalsAssets();
        }

        public void ReleaseCurrentDecalsAssets()
        {
            _decalsLoadingData.ReleaseAllAssets();
        }

        public Texture GetDecalTexture(string assetId)
        {
            return _decalsLoadingData.GetLoadedAsset(assetId);
        }

        /// <summary>
        /// Returns true when at least one target gained a loader or had its address changed.
        /// </summary>
        public bool UpdateDecals(VehicleActorCustomizationModule customizationModule)
        {
            bool decalChanged = false;
            string bundlePath = string.Empty;
            foreach (KeyValuePair<int, VehicleActorDecal> targetDecal in customizationModule.DecalsByTarget)
            {
                VehicleDecal vehicleDecal = targetDecal.Value.VehicleDecal;

                // Targets without a decal are skipped, and any loader they already have is left
                // untouched.
                if (vehicleDecal != null)
                {
                    bundlePath = _decalsResourcesProvider.ComputeDecalBundlePath(vehicleDecal);

                    AddressableLoader<Texture> existingLoadingData = null;
                    _decalsLoadingData.TryGetValue(targetDecal.Key, out existingLoadingData);
                    // With no loader for this target yet, one is added only for a non-empty path.
                    // Example: target 2 has no loader and gets path P, so a loader for P is added
                    // under key 2 and the result becomes true.
                    if (existingLoadingData == null)
                    {
                        if (!string.IsNullOrEmpty(bundlePath))
                        {
                            _decalsLoadingData.Add(targetDecal.Key, bundlePath);
                            decalChanged = true;
                        }
                    }
                    else if (bundlePath != existingLoadingData.AssetAddress)
                    {

                        // An existing loader whose address differs is redirected rather than
                        // replaced, and a matching address changes nothing.
                        existingLoadingData.ChangeAssetAddress(bundlePath);
                        decalChanged = true;
                    }
                }
            }

            return decalChanged;
        }

        /// <summary>
        /// The provider fills the preload list through AddDecalToPreload before it is loaded, so
        /// the load below sees every queued path; that load is not awaited here.
        /// </summary>
        private void StartToPreloadResources()
        {
            if (_decalsResourcesProvider != null && _vehicleSaveData != null)
            {
                _decalsResourcesProvider.InitializeDecalsToPreloadFromSaveData(_vehicleSaveData, this);
            }

            if (_decalsPreloadingData != null)
            {
                _decalsPreloadingData.LoadAllAssets();
            }
        }
    }
}
