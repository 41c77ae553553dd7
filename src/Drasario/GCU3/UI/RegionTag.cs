/*
 * Loads a region or nationality icon into the tag's addressable image by asset GUID, and unloads
 * it through ReleaseAssets.
 */
using System.Threading.Tasks;
using Drasario.GCU3.Game;
using Drasario.Racing.Catalogs;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class RegionTag : IUITag
    {
        [SerializeField]
        private DynamicAddressableImage _dynamicImage;

        public void ReleaseAssets()
        {
            _dynamicImage.UnloadSprite();
        }

        /// <summary>
        /// This overload is fire-and-forget, while the nationality overload returns a Task that
        /// callers can await.
        /// </summary>
        public async void Initialize(RegionSettings regionSettings)
        {
            await _dynamicImage.LoadSprite(regionSettings.RegionImageRef.AssetGUID);
        }

        public async Task Initialize(VehicleNationality vehicleNationality)
        {
            await _dynamicImage.LoadSprite(vehicleNationality.NationalityIconRef.AssetGUID);
        }
    }
}
