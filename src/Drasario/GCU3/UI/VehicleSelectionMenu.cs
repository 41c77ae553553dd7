/*
 * Shows a scrollable panel of vehicle items, tracks which item is currently previewed, and spawns
 * a 3D preview of that vehicle after a short delay. During each spawn a background fader covers
 * the swap, and the statistics gauges and constructor logo are filled in. Initialize hooks the
 * panel and preview-module events, and Hide or OnDestroy unhook them through Uninitialize, so each
 * Initialize should be matched by one of them. Pressing an item raises VehicleSelected, either at
 * once or after a modal confirmation. The menu's state is shared through _currentButtonData,
 * _pendingVehicleSaveData and _isFading. VehicleSelectionMenuContext turns input into calls on the
 * menu: back, page changes, preview mode, stats tabs, variant stepping and preview rotation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.Core.UI.Tools;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.CoreUI;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.Statistics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Manages the selection menu where players select and view vehicle models.
    /// Displays a scrollable menu of available vehicle models and allows selection.
    /// </summary>
    public sealed class VehicleSelectionMenu : IRefreshableEdgeBarsMenu<VehicleSelectionMenuContext>, IToggleableUI, IFullScreenMenu
    {
        public VehicleSelectionDataElement CurrentButtonData => _currentButtonData;
        public bool IsVehiclePreviewMode => _isVehiclePreviewMode;

        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same delegate
        /// twice still leaves one subscription, invoked once per selection.
        /// </summary>
        public event Action<GCU3VehicleSaveData> VehicleSelected
        {
            add
            {
                _vehicleSelectedEvent -= value;
                _vehicleSelectedEvent += value;
            }
            remove => _vehicleSelectedEvent -= value;
        }

        [SerializeField] 
        private ScrollableItemsPanelsContainer _vehicleModelItemsPanel = default;
        
        [SerializeField] 
        private VehiclePreviewHandler _vehiclePreviewHandler = default;

        [SerializeField]
        private PerformancePartGaugesPanel _performancePartGaugesPanel = default;

        [SerializeField]
        private VehicleConstructorLogoHandler _vehicleConstructorLogoHandler = default;

        [SerializeField, Header("Background fader settings")] 
        private UIFader _backgroundFader = default;
        
        [SerializeField]
        private float _fadeInDuration = 0.1f;

        [SerializeField]
        private float _fadeOutDuration = 0.5f;

        
        [SerializeField, UniqueIdLinker(typeof(HelpBarElement))]
        private List<UniqueId> _vehiclePreviewHelpBarElements = new ();

        [SerializeField]
        private LocalizedString _vehicleConfirmationPopupTitle = default;

        /// <summary>
        /// Taken from the current game mode's ModalConfirmMenuModule on the first Initialize that
        /// requires confirmation. It is kept across later Initialize calls and cleared only in
        /// OnDestroy.
        /// </summary>
        private ModalConfirmMenu _modalConfirmMenu;
        private VehicleSelectionDataElement _currentButtonData;

        private bool _firstInitializeDone = false;
        private VehiclePreviewModule _vehiclePreviewModule;
        /// <summary>
        /// The save data whose preview was last requested. OnVehicleSpawned compares against it, so
        /// a spawn from an older request does not fade the background out.
        /// </summary>
        private GCU3VehicleSaveData _pendingVehicleSaveData;

        /// <summary>
        /// Set when a fade-in starts and reset only by OnVehicleSpawned for the pending vehicle.
        /// While set, no further fade-in is started.
        /// </summary>
        private bool _isFading = false;

        private bool _needVehicleConfirmation = false;
        private bool _saveLastSelectedVehicle = false;

        /// <summary>
        /// Together with the timer fields below, this debounces preview spawning. The first
        /// previewed item spawns at once; later items spawn only after the selection has stayed on
        /// them for _previewedVehicleInstantiationTimeSecond of frame time.
        /// </summary>
        private bool _firstItemButtonPreviewed = false;
        private float _previewedVehicleInstantiationCurrentTimer = 0;
        [SerializeField]
        private float _previewedVehicleInstantiationTimeSecond = 0.4f;
        private bool _previewedVehicleInstantiationTimerDone = false;

        private Action<GCU3VehicleSaveData> _vehicleSelectedEvent;

        private bool _isVehiclePreviewMode = false;

        [SerializeField]
        private GameObject _contentPanel = default; 

        #region ScrollableItemsPanels

        /// <summary>
        /// The selection comes from _currentButtonData, set by the last preview, not from
        /// itemButton's data. The button is only used to anchor the popup. Nothing happens if no
        /// item has been previewed yet.
        /// </summary>
        public void OnButtonPressed(ItemButton itemButton)
        {
            if (_currentButtonData == null)
            {
                return;
            }

            // Confirmation is wanted but no modal menu module was found in the game mode, so the
            // selection goes through without asking.
            if (_needVehicleConfirmation && _modalConfirmMenu == null)
            {
                UpdateLastSelectedVehicleModel(_currentButtonData.VehicleSaveData);
                _vehicleSelectedEvent?.Invoke(_currentButtonData.VehicleSaveData);
                return;
            }

            if (_needVehicleConfirmation)
            {
                // The save data is passed as the popup payload and comes back as the data argument
                // of OnVehicleConfirmed. The confirmed vehicle is therefore the one pressed, even
                // if the preview changes while the popup is open.
                _modalConfirmMenu.Initialize(itemButton.TopRightAnchorTransform, true, _currentButtonData.VehicleSaveData, _vehicleConfirmationPopupTitle.Identifier, "", "");
                // OnVehicleConfirmed removes this subscription when the popup answers, so answered
                // popups do not leave handlers stacking up on repeated presses.
                _modalConfirmMenu.ConfirmationChoosed += OnVehicleConfirmed;
                _modalConfirmMenu.Show();
                return;
            }

            UpdateLastSelectedVehicleModel(_currentButtonData.VehicleSaveData);
            _vehicleSelectedEvent?.Invoke(_currentButtonData.VehicleSaveData);
        }

        private void OnVehicleConfirmed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnVehicleConfirmed;

            // A declined choice does nothing, and the menu stays on the same item.
            if (confirmed)
            {
                UpdateLastSelectedVehicleModel(data as GCU3VehicleSaveData);
                _vehicleSelectedEvent?.Invoke(data as GCU3VehicleSaveData);
            }
        }

        public void OnButtonPreviewed(ItemButton itemButton)
        {
            // Null buttons and buttons whose data is not a vehicle element are ignored.
            if (itemButton?.ItemButtonData is VehicleSelectionDataElement dataElement)
            {
                if (_currentButtonData != null)
                {
                    // The override flag moves from the old element to the new one, so this menu
                    // keeps at most one element flagged.
                    _currentButtonData.IsFirstSelectedOverride = false;
                }

                _currentButtonData = dataElement;
                _currentButtonData.IsFirstSelectedOverride = true;

                // Reset the vehicle instantiation timer
                _previewedVehicleInstantiationCurrentTimer = 0;
                // Restarting the debounce means Update spawns this vehicle only once the timer
                // expires without another preview change.
                _previewedVehicleInstantiationTimerDone = false;
            }
        }

        public void SetNormalizedRotationSpeed(Vector3 normalizedSpeed)
        {
            // Called from the context's secondary move, which passes (0, -x, 0), so the horizontal
            // stick axis spins the vehicle around its vertical axis.
            _vehiclePreviewHandler.SetNormalizedRotationSpeed(normalizedSpeed);
        }

        public void RemoveRotationSpeedOverride()
        {
            _vehiclePreviewHandler.RemoveRotationSpeedOverride();
        }

        #endregion ScrollableItemsPanels

        /// <summary>
        /// Reads _pendingVehicleSaveData, so callers must set it first. Statistics are computed
        /// before anything else because the gauge panel needs them. Gauge and logo initialization
        /// then run concurrently, and both objects are shown only after both tasks finish.
        /// </summary>
        private async Task SetupVehicleUI()
        {
            var tasks = new List<Task>();

            // Job to evaluate vehicle statistics
            var characteristicsData = new GCU3VehicleCharacteristicsComputationData(_pendingVehicleSaveData);
            var vehicleStatistics = new VehicleStatistics(_pendingVehicleSaveData, characteristicsData);
            VehicleStatisticsData statsData = await vehicleStatistics.ComputeStatisticsAsync();

            tasks.Add(_performancePartGaugesPanel.FirstInitialize(statsData, _pendingVehicleSaveData));

            var constructor = _pendingVehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Constructor;
            tasks.Add(_vehicleConstructorLogoHandler.Initialize(constructor));

            await Task.WhenAll(tasks);
        
            _performancePartGaugesPanel.gameObject.SetActive(true);
            _vehicleConstructorLogoHandler.gameObject.SetActive(true);
        }

        /// <summary>
        /// Called by the context after a freeplay variant change. The item list is refreshed first
        /// so the buttons reflect the new variant. Unlike InstantiateSelectedVehicle, it awaits the
        /// fade-in before requesting the preview and bypasses the debounce timer.
        /// _currentButtonData must not be null; the context only calls this after checking that it
        /// is a freeplay element.
        /// </summary>
        public async void Refresh()
        {
            // Update items
            _vehicleModelItemsPanel.RefreshAllItemButtonList();

            if (!_isFading)
            {
                _isFading = true;
                await _backgroundFader.FadeInAsync(_fadeInDuration);
            }

            // Set up vehicle preview
            _pendingVehicleSaveData = _currentButtonData.VehicleSaveData;
            _vehiclePreviewHandler.RequestPreview(in _pendingVehicleSaveData); 

            await SetupVehicleUI();
        }

        /// <summary>
        /// Subscribed to the preview module's VehicleSpawned in Initialize. Only a spawn matching
        /// the pending request with == fades the background out and clears _isFading.
        /// </summary>
        private void OnVehicleSpawned(VehicleSaveData vehicleSaveData, VehicleActor vehicleActor)
        {
            if (_pendingVehicleSaveData == vehicleSaveData)
            {
                _backgroundFader.FadeOut(_fadeOutDuration);
                _isFading = false;
            }
        }

        /// <summary>
        /// May be called on every showing. The preview handler is initialized only once, for player
        /// 0 in single-player mode. Each call adds the ButtonPressed and ButtonPreviewed handlers
        /// again, so Initialize must be paired with Hide to avoid duplicate callbacks.
        /// </summary>
        public void Initialize(in ScrollableItemsData data, bool needVehicleConfirmation = true, int dataPageToShow = 0, bool saveLastSelectedVehicle = false)
        {
            // On first initialize
            if (!_firstInitializeDone)
            {
                _firstInitializeDone = true;
                _vehiclePreviewHandler.Initialize(0, VehiclePreviewHandler.VehiclePreviewMode.SinglePlayer);
            }
            // Clearing this flag makes the next Update spawn the first previewed item without
            // waiting for the timer.
            _firstItemButtonPreviewed = false;
            _performancePartGaugesPanel.gameObject.SetActive(false);

            // Get vehicle preview module and hook to event
            if (_vehiclePreviewModule == null && GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _vehiclePreviewModule))
            {
                _vehiclePreviewModule.VehicleSpawned += OnVehicleSpawned;
            }

            // Get modal confirm menu and hook buttons
            _needVehicleConfirmation = needVehicleConfirmation;
            if (_needVehicleConfirmation && _modalConfirmMenu == null && GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out ModalConfirmMenuModule modalConfirmModule))
            {
                _modalConfirmMenu = modalConfirmModule.PrefabInstance;
            }

            // Hook buttons 
            _vehicleModelItemsPanel.ButtonPressed += OnButtonPressed;
            _vehicleModelItemsPanel.ButtonPreviewed += OnButtonPreviewed;

            // Initialize items
            _vehicleModelItemsPanel.InitializeFromData(in data);

            _saveLastSelectedVehicle = saveLastSelectedVehicle;

            // Advances the panel dataPageToShow times with TrySelectNext; for example, 2 moves
            // from the first page to the third. The result of each call is ignored.
            for (int i = 0; i < dataPageToShow; i++)
            {
                _vehicleModelItemsPanel.TrySelectNext();
            }
        }

        public override void Hide()
        {
            // Unhooks events and disposes the statistics before the base class hides the menu.
            Uninitialize();
            base.Hide();
        }

        /// <summary>
        /// Ignores repeated calls with the same value. It hides the content panel so only the
        /// vehicle stays visible, then refreshes the edge bars so the help bar picks up the
        /// preview-mode elements from GetHelpBarElementUniqueIds.
        /// </summary>
        public void EnableVehiclePreviewMode(bool enable)
        {
            if (_isVehiclePreviewMode == enable)
            {
                return;
            }

            _isVehiclePreviewMode = enable;
            _contentPanel.SetActive(!_isVehiclePreviewMode);

            RequestTopBarRefresh();
            RequestHelpBarRefresh();
        }
        
        public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
        {
            if (_isVehiclePreviewMode)
            {
                return _vehiclePreviewHelpBarElements;
            }

            return base.GetHelpBarElementUniqueIds();
        }

        public override GameObject GetFirstSelectable()
        {
            // Prefers the panel's first selectable so focus lands on a vehicle item, and falls
            // back to the base class when the panel has none.
            if (_vehicleModelItemsPanel != null)
            {
                var selectable = _vehicleModelItemsPanel.GetFirstSelectable();
                if (selectable != null)
                {
                    return selectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }

        public bool TrySelectNextPage()
        {
            return _vehicleModelItemsPanel.TrySelectNext();
        }

        public bool TrySelectPreviousPage()
        {
            return _vehicleModelItemsPanel.TrySelectPrevious();
        }

        public void CycleStatisticsPanel()
        {
            _performancePartGaugesPanel.CycleTabGroup();
        }

        /// <summary>
        /// Also runs from OnDestroy after Hide, so it can run twice. Clearing _currentButtonData
        /// makes Update skip all preview work until a new item is previewed.
        /// </summary>
        private void Uninitialize()
        {
            // Unhook events
            if (_vehiclePreviewModule != null)
            {
                _vehiclePreviewModule.VehicleSpawned -= OnVehicleSpawned;
                _vehiclePreviewModule = null;
            }

            // Remove data
            _currentButtonData = null;

            //Remove panel buttons callbacks
            if (_vehicleModelItemsPanel != null)
            {
                _vehicleModelItemsPanel.ButtonPressed -= OnButtonPressed;
                _vehicleModelItemsPanel.ButtonPreviewed -= OnButtonPreviewed;   
            }

            // Uninitialize stats
            _performancePartGaugesPanel.Dispose();
        }

        /// <summary>
        /// The fade-in and the UI setup run concurrently. The fade-out comes later, from
        /// OnVehicleSpawned when the requested vehicle appears, not when this method returns.
        /// </summary>
        public async void InstantiateSelectedVehicle()
        {
            var tasks = new List<Task>();

            if (_currentButtonData != null)
            {
                // Fade it, it will be unfade (in Vehicle >> now sync) 
                if (!_isFading)
                {
                    _isFading = true;
                    tasks.Add(_backgroundFader.FadeInAsync(_fadeInDuration));
                }

                // Set up vehicle preview
                _pendingVehicleSaveData = _currentButtonData.VehicleSaveData;
                if (_pendingVehicleSaveData == null)
                {
                    // Without save data no preview is requested, so nothing clears _isFading on
                    // this path.
                    IDrasarioLogger.LogError<GCU3Tags.UI>("No selected vehicle, can't preview");
                }
                else
                {
                    _vehiclePreviewHandler.RequestPreview(in _pendingVehicleSaveData);

                    tasks.Add(SetupVehicleUI());
                }

                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Does nothing unless saving was enabled in Initialize. It always writes to player index
        /// 0, creating that entry on first use.
        /// </summary>
        private void UpdateLastSelectedVehicleModel(GCU3VehicleSaveData vehicleSaveData)
        {
            if (!_saveLastSelectedVehicle)
            {
                return;
            }

            if (!GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex.ContainsKey(0))
            {
                GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0] = new LastVehicleSelectedData();
            }

            // Any element that is not a freeplay element is recorded as a career vehicle.
            bool isCareerVehicle = _currentButtonData is not FreeplayVehicleSelectionDataElement;

            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0].VehicleModelUid = vehicleSaveData.ModelDescUniqueID;
            GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex[0].IsCareerVehicle = isCareerVehicle;
        }

        protected override void Update()
        {
            base.Update();

            // Nothing is previewed until an item has been previewed after Initialize.
            if (_currentButtonData == null)
                return;

            // If it's the first selected item and we didnt previewed any item yet, 
            // we want it to instantiate the item without timer
            if (!_firstItemButtonPreviewed)
            {
                _firstItemButtonPreviewed = true;
                _previewedVehicleInstantiationTimerDone = true;

                // Instantly fade out at the first initialize
                _isFading = true;
                // The alpha is set straight to 1 instead of fading, so the first vehicle spawns
                // behind an opaque background. The gauges and logo stay hidden until
                // SetupVehicleUI shows them.
                _backgroundFader.Alpha = 1;

                _performancePartGaugesPanel.gameObject.SetActive(false);
                _vehicleConstructorLogoHandler.gameObject.SetActive(false);
                
                InstantiateSelectedVehicle();

                return;
            }

            // Start a timeout before instantiating preview of the current selected vehicle.
            // If the current timer has reached its max and we didnt run the instantiation process yet, we ran it
            if (!_previewedVehicleInstantiationTimerDone)
            {
                // With the 0.4 s default at 60 fps (about 0.0167 s per frame), the preview spawns
                // roughly 24 frames after the last preview change. Any new preview before then
                // resets the timer to 0.
                _previewedVehicleInstantiationCurrentTimer += Time.deltaTime;
                if (_previewedVehicleInstantiationCurrentTimer >= _previewedVehicleInstantiationTimeSecond)
                {
                    _previewedVehicleInstantiationTimerDone = true;

                    InstantiateSelectedVehicle();
                }
            }
        }

        protected override void OnDestroy()
        {
            Uninitialize();

            // After Uninitialize, these references are dropped so the destroyed menu holds no
            // listeners, pending save or popup.
            _vehicleSelectedEvent = null;
            _pendingVehicleSaveData = null;
            _modalConfirmMenu = null;

            base.OnDestroy();
        }
    }


    /// <summary>
    /// Input context for VehicleSelectionMenu. It enables menu, back, page, both alternative menus,
    /// both moves and pointer clicks, and always reports the mouse as displayed.
    /// </summary>
    public sealed class VehicleSelectionMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        public VehicleSelectionMenuContext(VehicleSelectionMenu handler, MenuContext ownerContext = null)
            : base(
                handler,
                ownerContext,
                actionFlags: ActionFlags.UseMenu | ActionFlags.UseBack | ActionFlags.UseAlternativeMenu | ActionFlags.UseAlternativeMenu2
                       | ActionFlags.UsePrimaryMove | ActionFlags.UseSecondaryMove | ActionFlags.UsePointerClick
            )
        {
            this.IsUsingMenu = true;
            this.IsUsingBack = true;
            this.IsUsingPage = true;
            this.IsUsingAlternativeMenu = true;
            this.IsUsingAlternativeMenu2 = true;
            this.IsUsingPrimaryMove = true;
            this.IsUsingSecondaryMove = true;
            this.IsUsingPointerClick = true;
        }

        public bool IsMouseDisplayed => true;

        public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
        {
            base.OnMenuHasFocus(focusInfos);

            // Clears the move latch so the first left or right after regaining focus is acted on,
            // even if no move-stop arrived while unfocused.
            _hasUsedPrimaryMove = false;
        }
        
        protected override void _OnCancel(BaseEventData eventData)
        {
            // Cancel does nothing when the handler is missing or disabled, or when another
            // receiver already used the event.
            if (this.Handler is not VehicleSelectionMenu handler || !handler.Enabled)
                return;

            if (eventData != null && eventData.used)
                return;

            // In preview mode, back only leaves preview mode; otherwise the base cancel runs and
            // the menu hides.
            if (handler.IsVehiclePreviewMode)
            {
                handler.EnableVehiclePreviewMode(false);
                return;
            }

            base._OnCancel(eventData);
            handler.Hide();
        }
        public override void _OnPageNext(BaseEventData eventData)
        {
            // The base class handles the page event first, then the panel moves one page; its
            // result is ignored.
            base._OnPageNext(eventData);

            if (this.Handler is VehicleSelectionMenu handler)
            {
                handler.TrySelectNextPage();
            }
        }

        public override void _OnPagePrevious(BaseEventData eventData)
        {
            base._OnPagePrevious(eventData);

            if (this.Handler is VehicleSelectionMenu handler)
            {
                handler.TrySelectPreviousPage();
            }
        }

        protected override void _OnAlternativeMenu(BaseEventData eventData)
        {
            base._OnAlternativeMenu(eventData);

            if (this.Handler is VehicleSelectionMenu handler)
            {
                // Alternative menu only enters preview mode; leaving it is done through cancel.
                handler.EnableVehiclePreviewMode(true);
            }
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            if (this.Handler is VehicleSelectionMenu handler)
            {
                // Alternative menu 2 switches the gauge panel to its next tab group.
                handler.CycleStatisticsPanel();
            }
        }

        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);

            // Latched: holding left or right steps one variant per push. The latch is cleared on
            // move-stop and when focus returns.
            if (_hasUsedPrimaryMove)
                return;

            if (eventData.moveDir == MoveDirection.Left)
            {
                SelectPreviousVehicleSaveData();
                _hasUsedPrimaryMove = true;
                return;
            }

            if (eventData.moveDir == MoveDirection.Right)
            {
                SelectNextVehicleSaveData();
                _hasUsedPrimaryMove = true;
            }
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);

            (this.Handler as VehicleSelectionMenu).SetNormalizedRotationSpeed(new Vector3(0, -eventData.moveVector.x, 0));
        }

        protected override void _OnSecondaryMoveStop(AxisEventData eventData)
        {
            base._OnSecondaryMoveStop(eventData);

            (this.Handler as VehicleSelectionMenu).RemoveRotationSpeedOverride();
        }

        protected override void _OnPrimaryMoveStop(AxisEventData eventData)
        {
            base._OnPrimaryMoveStop(eventData);

            _hasUsedPrimaryMove = false;
        }
        
        /// <summary>
        /// Set after a left or right step and cleared by _OnPrimaryMoveStop and OnMenuHasFocus.
        /// </summary>
        private bool _hasUsedPrimaryMove;

        protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
        {
            // The decision is delegated to the shared GCU3 menu helper.
            return GCU3MenuHelper.AllowDisableUIOnLostFocus(in focusInfos);
        }

        private void SelectPreviousVehicleSaveData()
        {
            var vehicleSelectionMenu = this.Handler as VehicleSelectionMenu;
            // Acts only outside preview mode, and only for a freeplay element that shows carousel
            // icons; other elements have no variants to step through.
            if (vehicleSelectionMenu.IsVehiclePreviewMode || vehicleSelectionMenu.CurrentButtonData is not FreeplayVehicleSelectionDataElement fpVehicleSelectionDataElement || !fpVehicleSelectionDataElement.ShowCarouselIcons)
                return;

            fpVehicleSelectionDataElement.SelectPreviousVehicleSaveData();
            // Refresh re-previews the new variant at once, without the debounce timer.
            vehicleSelectionMenu.Refresh();
        }

        private void SelectNextVehicleSaveData()
        {
            var vehicleSelectionMenu = this.Handler as VehicleSelectionMenu;
            if (vehicleSelectionMenu.IsVehiclePreviewMode || vehicleSelectionMenu.CurrentButtonData is not FreeplayVehicleSelectionDataElement fpVehicleSelectionDataElement || !fpVehicleSelectionDataElement.ShowCarouselIcons)
                return;

            fpVehicleSelectionDataElement.SelectNextVehicleSaveData();
            // Same rules as the previous-variant step, moving forward instead.
            vehicleSelectionMenu.Refresh();
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            // No behaviour beyond the base class; item presses arrive through the panel's
            // ButtonPressed event instead.
            base._OnPointerClick(eventData);
        }
    }
}
