/*
 * Renders a vehicle category badge: the category sprite, the category's background color on every
 * listed Image, and a PI number. Callers pass a category directly, or a PI value or vehicle actor;
 * in those cases the vehicle catalog's GCU3 configuration extension first maps the PI to a
 * category.
 */
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using TMPro;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleCategoryComponent : IUITag
    {
        #region Inspector Data
        [SerializeField]
        private List<Image> _backgroundImages = new List<Image>();
        [SerializeField]
        private DynamicAddressableImage _dynamicAddressableImage = null;
        [SerializeField]
        private TextMeshProUGUI _piText = null;
        #endregion

        #region Public Interface
        public void ReleaseAssets()
        {
            _dynamicAddressableImage?.UnloadSprite();
        }

        public async Task Initialize(VehicleCategory category)
        {
            // The sprite load is awaited first, so colors and text are applied only once it
            // completes.
            await _dynamicAddressableImage.LoadSprite(category.Sprite.AssetGUID);
            foreach (Image background in _backgroundImages)
            {
                background.color = category.BackgroundColor;
            }
            // Shows the category's own VehicleIP, whereas the two-argument overload shows the PI
            // passed in.
            _piText.text = category.VehicleIP.ToString();
        }

        public async Task Initialize(VehicleCategory category, int vehiclePI)
        {
            await _dynamicAddressableImage.LoadSprite(category.Sprite.AssetGUID);
            foreach (Image background in _backgroundImages)
            {
                background.color = category.BackgroundColor;
            }
            _piText.text = vehiclePI.ToString();
        }

        public async Task Initialize(VehicleActor vehicleActor)
        {
            GCU3VehicleCatalogConfigurationExtension extension = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehicleCatalog>().Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();

            // The actor's latest statistics IP drives the lookup, but the number shown is the
            // category's VehicleIP, not this value.
            float ip = vehicleActor.StatisticsModule.LatestData.Ip;

            // When no category matches, the error is logged and the component keeps whatever it
            // showed before.
            if (!extension.TryGetVehicleCategory(ip, out VehicleCategory category))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Can't find category with a vehicle of Ip {ip}");
                return;
            }

            await Initialize(category);
        }

        public async Task Initialize(int vehiclePI)
        {

            VehicleCatalog vehicleCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehicleCatalog>();

            // Same lookup as the actor overload, but with the integer PI, which is then displayed
            // as given.
            if (!vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>().TryGetVehicleCategory(vehiclePI, out VehicleCategory category))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Can't find category with a vehicle of Ip {vehiclePI}");
                return;
            }

            await Initialize(category, vehiclePI);
        }
        #endregion
    }
}
