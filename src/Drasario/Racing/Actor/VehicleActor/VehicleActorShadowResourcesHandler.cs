/*
 * Loads one shadow or occlusion prefab through Addressables and hands out new instances of it. The
 * prefab is chosen from the vehicle description by the shadow quality resolved from the user's
 * quality tags. LoadAllAssets picks the reference and awaits the load, and
 * TryInstantiateShadowInstance works only after that load has succeeded. Delete and
 * UnloadAllAssets release the prefab and reset the handle.
 */
using Drasario.Common;
using Drasario.Common.Quality;
using Drasario.Core.Catalogs;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Quality;
using Drasario.Racing.Vehicle.Save;
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Actor.VehicleActor
{
    public class VehicleActorShadowResourcesHandler : IVehicleActorResourcesHandler
    {
        private VehicleSaveData _vehicleSaveData = null;
        private VehicleShadowsQuality _shadowsQuality = null;
        private AsyncOperationHandle<GameObject> _shadowPrefabLoadingHandle = new AsyncOperationHandle<GameObject>();

        public VehicleActorShadowResourcesHandler(VehicleSaveData vehicleSaveData, UserQualityTags userQualityTags) : base(vehicleSaveData)
        {
            _vehicleSaveData = vehicleSaveData;
            // The quality object is looked up once here and read again at each load.
            _shadowsQuality = QualityManager.GetQuality<VehicleShadowsQuality>(userQualityTags);
        }

        public override void Delete()
        {
            _vehicleSaveData = null;
            _shadowsQuality = null;
            UnloadAllAssets();
        }

        public override void UnloadAllAssets()
        {
            if (_shadowPrefabLoadingHandle.IsValid())
            {
                Addressables.Release<GameObject>(_shadowPrefabLoadingHandle);
            }
            _shadowPrefabLoadingHandle = new AsyncOperationHandle<GameObject>();
        }

        public override void PreloadAllAssets()
        {
            LoadAllAssets();
        }

        public override async Task LoadAllAssets()
        {
            // Only loads while no handle is held; an unload resets the handle, so a later call
            // loads again.
            if (!_shadowPrefabLoadingHandle.IsValid())
            {
                AddressableReference addressableShadowReference = AddressableReference.Default;
                VehicleDescription desc = _vehicleSaveData.FindVehicleDescription();
                ActorShadowType bundledShadowType = _shadowsQuality.BundledShadowType;
                // Shadow uses the shadow reference, while Occlusion prefers the occlusion
                // reference and falls back to the shadow one when its key is invalid. Example:
                // Occlusion with an invalid occlusion key loads the shadow prefab. Any other value
                // keeps the default reference.
                switch (bundledShadowType)
                {
                    case ActorShadowType.Shadow:
                        addressableShadowReference = desc.VehicleGraphics.ShadowAddressableReference;
                        break;
                    case ActorShadowType.Occlusion:
                        addressableShadowReference = desc.VehicleGraphics.OcclusionAddressableReference.RuntimeKeyIsValid()
                            ? desc.VehicleGraphics.OcclusionAddressableReference
                            : desc.VehicleGraphics.ShadowAddressableReference;
                        break;
                }

                // With no shadow type or an invalid key no load starts, the handle stays invalid
                // and nothing is awaited below.
                if (bundledShadowType != ActorShadowType.None && addressableShadowReference.RuntimeKeyIsValid())
                {
                    _shadowPrefabLoadingHandle = Addressables.LoadAssetAsync<GameObject>(addressableShadowReference.RuntimeKey);
                }
            }
            if (_shadowPrefabLoadingHandle.IsValid())
            {
                await _shadowPrefabLoadingHandle.Task;
            }
        }

        /// <summary>
        /// Each successful call creates a new instance that the caller owns; this handler keeps no
        /// reference to it, so Delete does not remove it.
        /// </summary>
        public bool TryInstantiateShadowInstance(out GameObject shadow)
        {
            if (!_shadowPrefabLoadingHandle.IsValid() || _shadowPrefabLoadingHandle.Status != AsyncOperationStatus.Succeeded)
            {
                shadow = null;
                return false;
            }

            shadow = UnityEngine.Object.Instantiate(_shadowPrefabLoadingHandle.Result);
            return shadow != null;
        }
    }
}
