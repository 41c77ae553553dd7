/*
 * Shows a vehicle constructor's logo in a DynamicAddressableImage. Both Initialize overloads
 * resolve the constructor's icon addressable reference and load the sprite by its asset GUID. A
 * missing constructor or an unassigned icon logs an error and hides the image, while a null
 * argument hides it without logging.
 */
using Drasario.Core.Catalogs;
using Drasario.Common;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleConstructorLogoHandler : MonoBehaviour
    {
        [SerializeField] private DynamicAddressableImage _constructorLogoImage;

        public async System.Threading.Tasks.Task Initialize(VehicleActor vehicleActor)
        {
            if (vehicleActor == null)
            {
                await SetLogoImage(null);
                return;
            }

            // The constructor is reached through the IVehicleActor view of the actor: model, then
            // description, then gameplay data.
            Drasario.Racing.Catalogs.VehicleConstructor vehicleConstructor = ((IVehicleActor)vehicleActor).VehicleModel.VehicleDescription.Gameplay.Constructor;
            if (vehicleConstructor == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Constructor is not set in the vehicle description {((IVehicleActor)vehicleActor).VehicleModel.VehicleDescription}.", null);
                await SetLogoImage(null);
                return;
            }

            AddressableReference assetRef = vehicleConstructor.IconAssetRef;
            // A default reference counts as no icon assigned in the catalog.
            if (assetRef.IsDefault())
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Sprite of the constructor {vehicleConstructor} is not assigned in the catalog.", null);
                await SetLogoImage(null);
                return;
            }

            await SetLogoImage(assetRef.AssetGUID);
        }

        public async System.Threading.Tasks.Task Initialize(Drasario.Racing.Catalogs.VehicleConstructor constructor)
        {
            if (constructor == null)
            {
                await SetLogoImage(null);
                return;
            }

            AddressableReference assetRef = constructor.IconAssetRef;
            if (assetRef.IsDefault())
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Sprite of the constructor {constructor} is not assigned in the catalog.", null);
                await SetLogoImage(null);
                return;
            }

            await SetLogoImage(assetRef.AssetGUID);
        }

        /// <summary>
        /// The image is active only for a non-empty GUID. A null or empty GUID hides it and unloads
        /// any earlier sprite, and nothing happens when no image is assigned. Callers finish only
        /// after the load completes.
        /// </summary>
        private async System.Threading.Tasks.Task SetLogoImage(string assetGUID)
        {
            if (_constructorLogoImage != null)
            {
                bool valid = !string.IsNullOrEmpty(assetGUID);
                _constructorLogoImage.gameObject.SetActive(valid);
                if (valid)
                {
                    await _constructorLogoImage.LoadSprite(assetGUID);
                }
                else
                {
                    _constructorLogoImage.UnloadSprite();
                }
            }
        }
    }
}
