/*
 * Drives a Unity menu for one performance-shop workshop building. SetupBuilding must run for each
 * selected building: it fills the title, rank and engineer labels from the building and the player
 * save, picks the gauge tab, shows the upgrade button, and stores the ranked blueprint and
 * building. The engineers button and the camera drag handling later read those stored values. The
 * upgrade, change-car and part-equipped actions reach outside code only through the three events.
 * Whether the gauge panel is active decides which help bar entries the menu reports.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting;
using UnityEngine.UI;

namespace Drasario.GCU3.UI.PerformanceShop
{
    [UseVisualElements]
    public sealed class PerformanceShopWorkshopMenu : IRefreshableEdgeBarsMenu<PerformanceShopWorkshopMenuContext>
    {
        [Header("Workshop Upgrades")]
        [SerializeField] private Button                            _upgradeButton;
        [SerializeField] private ButtonUIHandler                   _upgradeButtonUIHandler;
        [SerializeField] private TextDisplayer                     _upgradeLvlTextDisplayer;

        [Header("Engineers")]
        [SerializeField][UniqueIdLinker(typeof(HelpBarElement))] private List<UniqueId> _gaugesPanelHelpBarElements = new();
        [SerializeField] private TextDisplayer      _engineerCurrentAssignationTextDisplayer;
        [SerializeField] private TextDisplayer      _engineerMaximumAssignationTextDisplayer;
        
        [Header("Vehicle Selection Panel")]
        [SerializeField] private Button      _changeCarButton;

        [Header("Engineers Selection Panel")]
        [SerializeField] private Button         _engineersButton;
        [SerializeField] private ButtonUIHandler      _engineerButtonUIHandler;
        
        [Header("Parts Panel")]
        [SerializeField] private GameObject                     _partsContainerObject;
        [SerializeField] private ScrollableItemsPanelsContainer _partsScrollPanelsContainer;
        
        [Header("Paints")]
        [SerializeField] private LocalizedTextMeshPro _paintNameLocaliazedText;
        
        [Header("Gauges Panel")]
        [SerializeField] private PerformancePartGaugesPanel _performancePartGaugesPanel;
        /// <summary>
        /// Tab chosen by SetupBuilding for a PartWorkshop; _bioIndex is chosen for a PaintWorkshop.
        /// </summary>
        [SerializeField] private int                        _statisticsIndex = 1;
        [SerializeField] private int                        _bioIndex;
        
        [Header("Navigation")]
        [SerializeField] private QuickNavePanel        _quickNavPanel;
        /// <summary>
        /// Passed to the fade manager as the duration of FadeIn; the fade-out value is used by
        /// FadeOut.
        /// </summary>
        [SerializeField] private float                 _quickNavFadeInDuration = 0.3f;
        [SerializeField] private float                 _quickNavFadeOutDuration = 0.3f;

        [SerializeField] private UIDragHandler _uiDragHandler;
        [Header("Camera Drag Handler")]
        [SerializeField] private float         _dragMoveSensitivity = 10;
        /// <summary>
        /// Multiplies the vertical drag delta for right-button zoom, e.g. delta.y 20 gives a zoom
        /// request of 1.
        /// </summary>
        [SerializeField] private float         _dragZoomSensitivity = 0.05f;
        
        
        public ScrollableItemsPanelsContainer PartsScrollPanelsContainer => _partsScrollPanelsContainer;
        public override string                TitleLocalizedTextKey => _localizedStringKey;
        
        /// <summary>
        /// Stays empty until SetupBuilding receives a BuildingWorkshop.
        /// </summary>
        private string                           _localizedStringKey = string.Empty;
        /// <summary>
        /// Set together with _selectedBuilding only by ManagePassivePanel, for a ranked blueprint
        /// under the expected context. Both keep their previous values otherwise, and both must be
        /// non-null for the engineers button to open its menu.
        /// </summary>
        private BuildingBlueprintRanked          _buildingBlueprintRanked;
        private IBuilding                        _selectedBuilding;

        private Action  _upgradeWorkshopAskedEvent;
        private Action<bool> _carChangedAskedEvent;
        private Action  _vehiclePartEquippedEvent;

        
        public event Action UpgradeWorkshopAsked
        {
            add
            {
                // Removing before adding means a handler subscribed twice is still stored, and
                // invoked, only once.
                _upgradeWorkshopAskedEvent -= value;
                _upgradeWorkshopAskedEvent += value;
            }
            remove => _upgradeWorkshopAskedEvent -= value;
        }

        public event Action<bool> CarChangedAsked
        {
            add
            {
                // Same remove-then-add pattern, so each handler is registered at most once.
                this._carChangedAskedEvent -= value;
                this._carChangedAskedEvent += value;
            }
            remove => this._carChangedAskedEvent -= value;
        }
        
        public event Action VehiclePartEquipped
        {
            add
            {
                // Same remove-then-add pattern, so each handler is registered at most once.
                this._vehiclePartEquippedEvent -= value;
                this._vehiclePartEquippedEvent += value;
            }
            remove => this._vehiclePartEquippedEvent -= value;
        }


        protected override void Awake()
        {
            base.Awake();
            
            // The drag handler is optional; this subscription is undone in OnDestroy under the
            // same null check.
            if(_uiDragHandler != null)
            {
                _uiDragHandler.OnDragProcessed += OnCameraDragProcessed;
            }
        }
        
        protected override void OnDestroy()
        {
            if(_uiDragHandler != null)
            {
                _uiDragHandler.OnDragProcessed -= OnCameraDragProcessed;
            }
            
            base.OnDestroy();
        }

        public override void Show()
        {
            base.Show();
            // An empty identifier hides the paint name label each time the menu is shown.
            SetPaintLocalizedName(string.Empty);
        }
        
        public void UpdatePerformancePartGaugesPanel(VehiclePartTypeDescription partTypeDescription, VehicleStatisticsData vehicleStatisticsData,
                                                     VehicleActor vehicleActor, bool preview)
        {
            _performancePartGaugesPanel.RefreshStatistics(partTypeDescription, vehicleStatisticsData, vehicleActor, preview, false);
        }

        public void Initialize(VehicleStatisticsData vehicleStatisticsData, VehicleActor vehicleActor)
        {
            _performancePartGaugesPanel.FirstInitialize(vehicleStatisticsData, vehicleActor);
        }
        
        public void CycleStatisticsPanel()
        {
            // Cycling is skipped while the panel, or any of its parents, is inactive.
            if(_performancePartGaugesPanel.gameObject.activeInHierarchy == true)
            {
                _performancePartGaugesPanel.CycleTabGroup();
            }
        }

        public void SendVehiclePartEquippedEvent()
        {
            _vehiclePartEquippedEvent?.Invoke();
        }
        
        /// <summary>
        /// selectedBuilding must not be null: its profile blueprint is read unconditionally near
        /// the end of this method.
        /// </summary>
        public void SetupBuilding(IBuilding selectedBuilding)
        {
            _quickNavPanel?.UpdateText(selectedBuilding);
            
            if(selectedBuilding is BuildingWorkshop workshop)
            {
                _localizedStringKey = workshop.ProfileBlueprint.LocalizedName.Identifier;
                // Refreshing the top bar lets it read the new TitleLocalizedTextKey.
                RequestTopBarRefresh();
            }

            if(_upgradeLvlTextDisplayer != null)
            {
                // The displayed level is the saved rank plus one, so a saved rank of 0 shows as
                // "1".
                _upgradeLvlTextDisplayer.Initialize((selectedBuilding.BuildingSaveData.Rank + 1).ToString());
            }

            if(_engineerCurrentAssignationTextDisplayer != null)
            {
                // Shows how many engineers the save lists for this building, or "0" when the save
                // has no entry for its id.
                if(TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers.TryGetBuildingEngineersSaveDataFromBuildingUID(
                        selectedBuilding.BuildingUId, out GCU3BuildingEngineersSaveData engineersSaveData) == true)
                {
                    _engineerCurrentAssignationTextDisplayer.Initialize(engineersSaveData.AssociatedEngineers.Count.ToString());
                }
                else
                {
                    _engineerCurrentAssignationTextDisplayer.Initialize("0");
                }
            }
            
            if(_engineerMaximumAssignationTextDisplayer != null)
            {
                // The maximum equals the number of passive data entries. The label keeps its
                // previous text when the blueprint is not ranked or has no passives extension.
                if(selectedBuilding.ProfileBlueprint is BuildingBlueprintRanked rankeBlueprint && rankeBlueprint.PassivesExtension != null)
                {
                    _engineerMaximumAssignationTextDisplayer.Initialize(rankeBlueprint.PassivesExtension.PassiveDataList.Count.ToString());
                }
            }

            // Any other building type leaves the gauge tab where it was.
            switch(selectedBuilding)
            {
                case PartWorkshop:
                    _performancePartGaugesPanel.SetTabIndex(_statisticsIndex);
                    break;
                
                case PaintWorkshop:
                    _performancePartGaugesPanel.SetTabIndex(_bioIndex);
                    break;
            }

            // A blueprint with a single rank has nothing to upgrade to, so the button is hidden;
            // two or more ranks show it.
            _upgradeButton.gameObject.SetActive(selectedBuilding.ProfileBlueprint.RanksArray.Length > 1);
            ManagePassivePanel(selectedBuilding);
        }

        public async Task FadeIn()
        {
            await GCU3FadeManager.Instance.RegisterFaderRequest(this, _quickNavFadeInDuration);
        }
        public async Task FadeOut()
        {
            await GCU3FadeManager.Instance.UnregisterFaderRequest(this, _quickNavFadeOutDuration);
        }

        public void SetUpgradeWorkshopToolTip(in string toolTiplocalizedKey)
        {
            // A null or empty key disables the tooltip, but the key is still passed to the
            // handler.
            _upgradeButtonUIHandler.EnableTooltip(string.IsNullOrEmpty(toolTiplocalizedKey) == false);
            _upgradeButtonUIHandler.SetLocalizedTooltipText(toolTiplocalizedKey);
        }
        
        public void SetEngineerToolTip(in string toolTiplocalizedKey)
        {
            _engineerButtonUIHandler.EnableTooltip(string.IsNullOrEmpty(toolTiplocalizedKey) == false);
            _engineerButtonUIHandler.SetLocalizedTooltipText(toolTiplocalizedKey);
        }
        
        public void SetPaintLocalizedName(string identifier)
        {
            // Whitespace counts as empty here and hides the label.
            if(identifier.IsNullOrWhiteSpace() == true)
            {
                SetPaintLocalizedNameActive(false);
                return;
            }
            
            SetPaintLocalizedNameActive(true);
            _paintNameLocaliazedText.SetUniqueId(identifier);
        }
        
        public void SetGaugePanelActive(in bool active)
        {
            // The comparison uses activeInHierarchy rather than activeSelf. When a parent is
            // inactive, a request to activate still calls SetActive and refreshes the help bar on
            // every call.
            if(_performancePartGaugesPanel.gameObject.activeInHierarchy != active)
            {
                _performancePartGaugesPanel.gameObject.SetActive(active);
                RequestHelpBarRefresh();
            }
        }

        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            // The list is rebuilt on each call, so it follows the panel's current state.
            List<UniqueId> uniqueIds = new();
            
            if(_performancePartGaugesPanel.gameObject.activeInHierarchy == true)
            {
                uniqueIds.AddRange(_gaugesPanelHelpBarElements);
            }

            uniqueIds.AddRange(base.GetHelpBarElementUniqueIds());
            return uniqueIds;
        }

        private void ManagePassivePanel(IBuilding selectedBuilding)
        {
            if(selectedBuilding.ProfileBlueprint is BuildingBlueprintRanked rankeBlueprint)
            {
                // On a context of the wrong type, this logs and returns without updating the
                // stored blueprint or building.
                if(this.MenuContext is not PerformanceShopWorkshopMenuContext)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Passives>("Context is not a [PerformanceShopWorkshopMenuContext] !");
                    return;
                }
                
                _buildingBlueprintRanked = rankeBlueprint;
                _selectedBuilding = selectedBuilding;
            }
        }

        private void SetPaintLocalizedNameActive(bool isActive)
        {
            _paintNameLocaliazedText.gameObject.SetActive(isActive);
        }
        
        private void OnCameraDragProcessed(PointerEventData pointerEventData)
        {
            // Only buildings that implement ICameraCloseUpBuilding react. A left drag pans with
            // the negated delta, and a right drag zooms by the vertical delta.
            if(_selectedBuilding is ICameraCloseUpBuilding building)
            {
                if(pointerEventData.button == PointerEventData.InputButton.Left)
                {
                    building.CameraCloseUp.Move(-pointerEventData.delta, pointerEventData.delta.magnitude * _dragMoveSensitivity);
                }

                if(pointerEventData.button == PointerEventData.InputButton.Right)
                {
                    building.CameraCloseUp.OnGamepadRequestZoom(pointerEventData.delta.y * _dragZoomSensitivity);
                }
            }
        }

        #region UI Callbacks

        /// <summary>
        /// Preserve keeps these callbacks from being removed by Unity's code stripping.
        /// </summary>
        [Preserve]
        public void OnUpgradeWorkshopClicked()
        {
            _upgradeWorkshopAskedEvent?.Invoke();
        }
        
        [Preserve]
        public void OnChangeCarButtonClicked()
        {
            // Always raises the event with false.
            _carChangedAskedEvent?.Invoke(false);
        }

        [Preserve]
        public void OnEngineersButtonClicked()
        {
            // Both fields are set only by a prior SetupBuilding with a ranked blueprint under a
            // PerformanceShopWorkshopMenuContext.
            if(_buildingBlueprintRanked == null || _selectedBuilding == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("Can't open this menu without a valid [BuildingBlueprintRanked] !");
                return;
            }
            
            // The engineers menu is looked up as a module of the current game mode; without one,
            // this logs and stops.
            if(BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.TryGetFirstModuleOfType(
                   out EngineersAssignementMenuModule engineersAssignementMenuModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.Passives>("There is no [EngineersAssignementMenuModule] !");
                return;
            }
            
            // The engineers menu is initialized with the blueprint before it is shown. The
            // building is handed over afterwards, and only if that menu's context has the expected
            // type.
            engineersAssignementMenuModule.PrefabInstance.Initialize(_buildingBlueprintRanked);
            engineersAssignementMenuModule.PrefabInstance.Show();

            if(engineersAssignementMenuModule.PrefabInstance.MenuContext is EngineersAssignementMenuContext context)
            {
                context.SetupBuilding(_selectedBuilding);
            }
        }

        #endregion
    }
}
