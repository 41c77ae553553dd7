/*
 * Shows the icon matching a visual score, resolved through the VisualScoreDatabase scriptable
 * object and loaded into an addressable image; ReleaseAssets unloads it.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Vehicle;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class StylePointsTag : IUITag
    {
        [SerializeField] private DynamicAddressableImage _dynamicImage;

        private VisualScoreDatabase _visualScoreDatabase;

        public void ReleaseAssets()
        {
            _dynamicImage.UnloadSprite();
        }

        private void OnDestroy()
        {
            _visualScoreDatabase = null; // DB is an asset, don't clear it - just remove the reference here
        }
        
        /// <summary>
        /// Async void, so callers cannot await the load.
        /// </summary>
        public async void Initialize(int visualScore)
        {
            // The database is fetched from DatabaseManager on first use and cached for later
            // calls.
            if (_visualScoreDatabase == null)
            {
                _visualScoreDatabase = BaseSceneSingleton<DatabaseManager>.Instance.GetScriptableObject<VisualScoreDatabase>();
            }
            
            var visualScoreSettings = _visualScoreDatabase.GetVisualScoreSettingsForScore(visualScore);
            await _dynamicImage.LoadSprite(visualScoreSettings.IconAssetRef.AssetGUID);
        }
    }
}
