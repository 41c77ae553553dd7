/*
 * Shows the localized name of the building selected in the performance shop's quick-nav module and
 * hides itself through canvas alpha when nothing is selected. Start looks up the module and its
 * BuildingMapperModule sub-module, loads the building catalog, subscribes to selection and removal
 * events, then draws the initial text. Without the quick-nav module the whole object deactivates.
 * The public UpdateText overload shows a given building directly and loads the catalog itself if
 * needed.
 */
using TMPro;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using Drasario.Common;

using GameTags = Drasario.Game.GameTags;
namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class QuickNavePanel : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _currentlySelectedBuildingtext;
        [SerializeField] private CanvasGroup _canvasGroup;

        private PerformanceShopQuickNavModule _performanceShopQuickNaveModule;
        private BuildingMapperModule _buildingMapperModule;
        private Catalogs.BuildingCatalog _buildingCatalog;

        /// <summary>
        /// Unsubscribes only from the modules that Start actually acquired.
        /// </summary>
        private void OnDestroy()
        {
            if (_performanceShopQuickNaveModule != null)
            {
                _performanceShopQuickNaveModule.BuildingSelectionUpdated -= OnBuildingSelectionUpdated;
                _performanceShopQuickNaveModule = null;
            }

            if (_buildingMapperModule != null)
            {
                _buildingMapperModule.BuildingRemoved -= OnBuildingRemoved;
                _buildingMapperModule = null;
            }

            _buildingCatalog = null;
        }

        private void Start()
        {
            if(!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _performanceShopQuickNaveModule))
            {
                gameObject.SetActive(false);
                return;
            }

            // Returning here skips the catalog load and both subscriptions. The panel then never
            // reacts to events, and the catalog stays null until the public UpdateText loads it.
            if(!_performanceShopQuickNaveModule.TryGetFirstSubModuleOfType(out _buildingMapperModule))
            {
                IDrasarioLogger.LogError<GameTags.Module>(GetType().Name, "Couldn't retrieve BuildingMapperModule", null);
                return;
            }

            _buildingCatalog = DatabaseManager.Instance.GetCatalog<Catalogs.BuildingCatalog>();

            _performanceShopQuickNaveModule.BuildingSelectionUpdated += OnBuildingSelectionUpdated;
            _buildingMapperModule.BuildingRemoved += OnBuildingRemoved;

            UpdateText();
        }

        /// <summary>
        /// Alpha 0 hides the panel visually while the object stays active and keeps its layout;
        /// true gives alpha 1.
        /// </summary>
        private void EnableUI(bool enabled)
        {
            float alpha = 0;

            if (enabled)
            {
                alpha = 1f;
            }

            _canvasGroup.alpha = alpha;
        }

        private void UpdateText()
        {
            // With no current selection the panel is hidden and the old text is left in place.
            if(!_performanceShopQuickNaveModule.TryGetCurrentlySelectedBuilding(out IBuilding building))
            {
                EnableUI(false);
                return;
            }

            // A missing blueprint logs and leaves the visibility and text unchanged, so the
            // previous building's name can remain visible.
            if (!_buildingCatalog.TryGetBlueprintOfId(building.BuildingSaveData.BlueprintUID, out Catalogs.BuildingBlueprint buildingBlueprint))
            {
                IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve BuildingBlueprint for building of ID {building.BuildingSaveData.BlueprintUID}", null);
                return;
            }

            EnableUI(true);
            _currentlySelectedBuildingtext.text = buildingBlueprint.GetLocalizedName();
        }

        /// <summary>
        /// Can run before Start, which is why it loads the catalog on demand.
        /// </summary>
        public void UpdateText(Game.PerformanceShop.IBuilding building)
        {
            if(_buildingCatalog == null)
            {
                _buildingCatalog = DatabaseManager.Instance.GetCatalog<Catalogs.BuildingCatalog>();
            }

            if (!_buildingCatalog.TryGetBlueprintOfId(building.BuildingSaveData.BlueprintUID, out Catalogs.BuildingBlueprint buildingBlueprint))
            {
                IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Couldn't retrieve BuildingBlueprint for building of ID {building.BuildingSaveData.BlueprintUID}", null);
                return;
            }

            EnableUI(true);
            _currentlySelectedBuildingtext.text = buildingBlueprint.GetLocalizedName();
        }


        /// <summary>
        /// Hides the panel without clearing its text; the next selection update rewrites the text
        /// and makes it visible again.
        /// </summary>
        private void OnBuildingRemoved()
        {
            EnableUI(false);
        }

        private void OnBuildingSelectionUpdated()
        {
            UpdateText();
        }

    }

}
