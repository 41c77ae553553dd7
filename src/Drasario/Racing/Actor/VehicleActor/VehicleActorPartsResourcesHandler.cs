/*
 * Keeps four Addressables loader lists, one for part prefabs and one for their animator
 * controllers in both a preload set and an in-use set. The in-use lists are built in the
 * constructor, while the preload lists appear only when the provider, run from PreloadAllAssets,
 * hands this handler its first address through the Add...ToPreload methods. Callers register
 * addresses with Add...ToLoad, await LoadAllAssets, then read results by the same address with the
 * GetLoaded... methods. UnloadAllAssets releases assets but keeps every list, whereas Delete
 * releases and drops them, so in-use calls must not follow Delete.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core;
using Drasario.Core.AddressablesHelpers;
using Drasario.Racing.Vehicle.Save;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Actor.VehicleActor
{
    /// <summary>
    /// Loads part prefabs and their animator controllers, with separate preload and in-use lists
    /// for each.
    /// </summary>
    public class VehicleActorPartsResourcesHandler : IVehicleActorResourcesHandler
    {
        /// <summary>
        /// Becomes null after Delete.
        /// </summary>
        public VehiclePartsResourcesProvider PartsResourcesProvider => _partsResourcesProvider;

        private VehicleSaveData _vehicleSaveData = null;
        private VehiclePartsResourcesProvider _partsResourcesProvider = null;

        /// <summary>
        /// Null until the provider adds the first preload address, so every use of these two lists
        /// checks for null first.
        /// </summary>
        private AddressableLoaderList<GameObject> _partsPreLoadingData = null;
        private AddressableLoaderList<RuntimeAnimatorController> _partsAnimationPreLoadingData = null;

        /// <summary>
        /// Created in the constructor, so the methods using them skip null checks and rely on
        /// Delete not having run yet.
        /// </summary>
        private AddressableLoaderList<GameObject> _partsLoadingData = null;
        private AddressableLoaderList<RuntimeAnimatorController> _partsAnimationLoadingData = null;

        /// <summary>
        /// The capacity sizes both in-use lists, and through their Capacity, the preload lists made
        /// later.
        /// </summary>
        public VehicleActorPartsResourcesHandler(VehicleSaveData vehicleSaveData, UserQualityTags userQualityTags, int partsCapacity = 16) : base(vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;
            _partsResourcesProvider = new VehiclePartsResourcesProvider(userQualityTags);
            _partsLoadingData = new AddressableLoaderList<GameObject>(partsCapacity);
            _partsAnimationLoadingData = new AddressableLoaderList<RuntimeAnimatorController>(partsCapacity);
        }

        /// <summary>
        /// The provider is deleted before its field is cleared, since the call needs the reference.
        /// </summary>
        public override void Delete()
        {
            _vehicleSaveData = null;

            // The provider has no null check, so a second Delete throws here.
            _partsResourcesProvider.Delete();
            _partsResourcesProvider = null;

            if (_partsPreLoadingData != null)
            {
                _partsPreLoadingData.ReleaseAllAssets();
                _partsPreLoadingData = null;
            }

            if (_partsAnimationPreLoadingData != null)
            {
                _partsAnimationPreLoadingData.ReleaseAllAssets();
                _partsAnimationPreLoadingData = null;
            }

            if (_partsLoadingData != null)
            {
                _partsLoadingData.ReleaseAllAssets();
                _partsLoadingData = null;
            }

            if (_partsAnimationLoadingData != null)
            {
                _partsAnimationLoadingData.ReleaseAllAssets();
                _partsAnimationLoadingData = null;
            }
        }

        /// <summary>
        /// Returns as soon as StartToPreloadResources reaches its first await, because that method
        /// is async void and gives the caller nothing to wait on.
        /// </summary>
        public override void PreloadAllAssets()
        {
            StartToPreloadResources();
        }

        public override async Task LoadAllAssets()
        {
            Task partsTask = _partsLoadingData.LoadAllAssets();
            Task partsAnimationTask = _partsAnimationLoadingData.LoadAllAssets();

            // Both lists load at once; the await ends when both are done.
            await Task.WhenAll(partsTask, partsAnimationTask);
        }

        /// <summary>
        /// Preloaded and in-use assets are all released, but the lists themselves are kept.
        /// </summary>
        public override void UnloadAllAssets()
        {
            UnloadPreloadedParts();
			UnloadPreloadedPartsAnimations();

			// The in-use lists are released after the preload lists, and neither is null-checked
			// here.
			_partsLoadingData.ReleaseAllAssets();
            _partsAnimationLoadingData.ReleaseAllAssets();
        }

        public void AddPartAssetToPreload(string assetId)
        {
            if (_partsPreLoadingData == null)
            {
                // The preload list takes the same capacity as the in-use list.
                _partsPreLoadingData = new AddressableLoaderList<GameObject>(_partsLoadingData.Capacity);
            }
            _partsPreLoadingData.AddLoadingData(assetId);
        }

        public void UnloadPreloadedParts()
        {
            if (_partsPreLoadingData != null)
            {
                _partsPreLoadingData.ReleaseAllAssets();
            }
        }

        /// <summary>
        /// Only records the address; nothing loads until LoadAllAssets is awaited.
        /// </summary>
        public void AddPartAssetToLoad(string assetId)
        {
            _partsLoadingData.AddLoadingData(assetId);
        }

        public void RemovePartAssetToLoad(string assetId)
        {
            // Releases one part by its address; what the second argument does is set in the loader
            // list.
            _partsLoadingData.ReleaseAsset(assetId, true);
        }

        /// <summary>
        /// Looks up the asset by the address given to AddPartAssetToLoad, so the load must have
        /// finished first.
        /// </summary>
        public GameObject GetLoadedPart(string assetId)
        {
            return _partsLoadingData.GetLoadedAsset(assetId);
        }

        /// <summary>
        /// The animation methods below mirror the part methods, working on the animator controller
        /// lists instead.
        /// </summary>
        public void AddPartAnimationToPreload(string assetId)
        {
            if (_partsAnimationPreLoadingData == null)
            {
                _partsAnimationPreLoadingData = new AddressableLoaderList<RuntimeAnimatorController>(_partsAnimationLoadingData.Capacity);
            }
            _partsAnimationPreLoadingData.AddLoadingData(assetId);
        }

        public void UnloadPreloadedPartsAnimations()
        {
            if (_partsAnimationPreLoadingData != null)
            {
                _partsAnimationPreLoadingData.ReleaseAllAssets();
            }
        }

        public void AddPartAnimationToLoad(string assetId)
        {
            _partsAnimationLoadingData.AddLoadingData(assetId);
        }

        public void RemovePartAnimationToLoad(string assetId)
        {
            // Same call as RemovePartAssetToLoad, on the animation in-use list.
            _partsAnimationLoadingData.ReleaseAsset(assetId, true);
        }

        public RuntimeAnimatorController GetLoadedPartAnimation(string assetId)
        {
            return _partsAnimationLoadingData.GetLoadedAsset(assetId);
        }

        /// <summary>
        /// The provider fills the preload lists through this handler, so it must run before they
        /// load.
        /// </summary>
        private async void StartToPreloadResources()
        {
            // Find the preloading data;
            if (_partsResourcesProvider != null && _vehicleSaveData != null)
            {
                // Awaited so every preload address the provider adds is in the lists before the
                // checks below decide what to load.
                await _partsResourcesProvider.FindResourcesToPreloadFromSaveData(_vehicleSaveData, this, true);
            }

            // If the provider added no part addresses, this list is still null and no part preload
            // starts.
            if (_partsPreLoadingData != null)
            {
                // The preload loads are started and not awaited.
                _partsPreLoadingData.LoadAllAssets();
            }

            // Checked separately, since the provider may add animation addresses without part
            // addresses or the other way round.
            if (_partsAnimationPreLoadingData != null)
            {
                _partsAnimationPreLoadingData.LoadAllAssets();
            }
        }
    }
}
