/*
 * Displays a decade image on a tag, loaded by asset GUID either directly or from the sprite the
 * settings container maps a year to; ReleaseAssets unloads it.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class DecadeTag : IUITag
    {
        [SerializeField]
        private DynamicAddressableImage _dynamicImage;
        [SerializeField]
        private DecadeUISettingsContainer _decadeSettingsContainer;

        public void ReleaseAssets()
        {
            _dynamicImage.UnloadSprite();
        }

        /// <summary>
        /// Both overloads are async void, so callers cannot await the load or catch its exceptions.
        /// </summary>
        public async void Initialize(string decadeImageAssetGUID)
        {
            await _dynamicImage.LoadSprite(decadeImageAssetGUID);
        }
        
        public async void Initialize(int year)
        {
            var decadeSpriteRef = _decadeSettingsContainer.GetDecadeSpriteForYear(year);
            await _dynamicImage.LoadSprite(decadeSpriteRef.AssetGUID);
        }
    }
}
