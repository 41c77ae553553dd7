/*
 * Runs one player's vehicle picker in a split-screen selection menu. Initialize binds that
 * player's input, event system and item list, and highlighting an item records it. After a short
 * hover delay, or at once for the first item, the background fades in, a vehicle preview is
 * requested, and the statistics gauges and constructor logo are filled. When the preview module
 * reports a spawned vehicle matching the pending request, those panels are refilled from it and
 * the background fades out. Pressing an item locks the choice and raises VehicleSelectionChanged;
 * cancel first unlocks it, then raises BackRequested. Uninitialize undoes the subscriptions that
 * Initialize made.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Core.UI.Tools;
using Drasario.GCU3.GameModes.Modules;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class VehicleSelectionUI : MonoBehaviour
    {
        [SerializeField] private float _fadeInDuration = 0.1f;
        [SerializeField] private float _fadeOutDuration = 0.5f;
        [SerializeField] private GameObject _vehicleSelectedPanel;
        [SerializeField] private CanvasGroup _vehicleSelectedPanelCanvasGroup;
        [SerializeField] private ScrollableItemsPanelsContainer _vehicleModelItemsPanel;
        [SerializeField] private VehiclePreviewHandler _vehiclePreviewHandler;
        [SerializeField] private PerformancePartGaugesPanel _performancePartGaugesPanel;
        [SerializeField] private VehicleConstructorLogoHandler _vehicleConstructorLogoHandler;
        [SerializeField, Header("Background fader settings")] private UIFader _backgroundFader;
        /// <summary>
        /// Seconds an item must stay highlighted before its vehicle is previewed; with 0.4, a
        /// player can scroll past several items without each one being spawned.
        /// </summary>
        [SerializeField] private float _previewedVehicleInstantiationTimeSecond = 0.4f;
        [SerializeField] private InputActionReference _cancelActionReference;
        [SerializeField] private CanvasGroup _scrollablePanelCanvasGroup;
        [SerializeField] private GameObject _vehicleSelectionUIContainer;

        private Action<GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement> _vehicleSelectionChangedEvent;
        private Action<GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement> _vehicleSelectionPreviewedEvent;
        /// <summary>
        /// Each add removes the handler first, so subscribing the same delegate twice still leaves
        /// it registered only once; the three other events below follow the same pattern.
        /// </summary>
        public event Action<GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement> VehicleSelectionChanged
        {
            add
            {
                _vehicleSelectionChangedEvent -= value;
                _vehicleSelectionChangedEvent += value;
            }
            remove
            {
                _vehicleSelectionChangedEvent -= value;
            }
        }
        public event Action<GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement> VehicleSelectionPreviewed
        {
            add
            {
                _vehicleSelectionPreviewedEvent -= value;
                _vehicleSelectionPreviewedEvent += value;
            }
            remove
            {
                _vehicleSelectionPreviewedEvent -= value;
            }
        }
        public VehiclePreviewHandler VehiclePreviewHandler => _vehiclePreviewHandler;

        private Action _firstVehiclesSpawnedEvent;
        public event Action FirstVehiclesSpawned
        {
            add
            {
                _firstVehiclesSpawnedEvent -= value;
                _firstVehiclesSpawnedEvent += value;
            }
            remove
            {
                _firstVehiclesSpawnedEvent -= value;
            }
        }

        private Action _onBackRequestedEvent;
        public event Action BackRequested
        {
            add
            {
                _onBackRequestedEvent -= value;
                _onBackRequestedEvent += value;
            }
            remove
            {
                _onBackRequestedEvent -= value;
            }
        }

        /// <summary>
        /// Data of the item last highlighted; its IsFirstSelectedOverride flag stays true while it
        /// is current and is cleared when another item takes over.
        /// </summary>
        private GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement _currentButtonData;
        private bool _firstInitializeDone = false;
        private SplitVehiclePreviewModule _vehiclePreviewModule;
        /// <summary>
        /// Save data of the most recently requested preview; OnVehicleSpawned uses it to ignore
        /// vehicles spawned for items the player has already moved past.
        /// </summary>
        private GCU3VehicleSaveData _pendingVehicleSaveData;
        /// <summary>
        /// True from the start of a background fade-in until the matching vehicle spawns, so
        /// repeated previews in between do not restart the fade.
        /// </summary>
        private bool _isFading;

        private MultiplayerEventSystem _multiplayerEventSystem;
        private PlayerInput _playerInput;
        /// <summary>
        /// Non-null while the player has confirmed a vehicle; page changes and statistics tab
        /// cycling are refused in that state, and cancel clears it.
        /// </summary>
        private GCU3VehicleSaveData _selectedSaveData;
        private bool _firstVehicleSpawned = false;
        private bool _firstItemButtonPreviewed = false;
        private float _previewedVehicleInstantiationCurrentTimer = 0;
        private bool _previewedVehicleInstantiationTimerDone = false;

        public void Initialize(in ScrollableItemsData data, MultiplayerEventSystem multiplayerEventSystem, PlayerInput playerInput, int dataPageToShow = 0)
        {
            // The preview handler is set up only on the first call, with this player's index,
            // while the remaining state is reset on every call.
            if (!_firstInitializeDone)
            {
                _firstInitializeDone = true;
                _vehiclePreviewHandler.Initialize(playerInput.playerIndex, VehiclePreviewHandler.VehiclePreviewMode.SplitScreen);
            }

            _firstVehicleSpawned = false;
            _firstItemButtonPreviewed = false;
            _playerInput = playerInput;
            _playerInput.onActionTriggered += OnActionTriggered;
            _multiplayerEventSystem = multiplayerEventSystem;
            _performancePartGaugesPanel.gameObject.SetActive(false);

            // The preview module is looked up once and kept until Uninitialize, which also removes
            // the spawn handler added here.
            if (_vehiclePreviewModule == null && GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _vehiclePreviewModule))
            {
                _vehiclePreviewModule.VehicleSpawned += OnVehicleSpawned;
            }

            _vehicleModelItemsPanel.ButtonPressed += OnButtonPressed;
            _vehicleModelItemsPanel.ButtonPreviewed += OnButtonPreviewed;
            _vehicleModelItemsPanel.InitializeFromData(in data, true, playerInput.uiInputModule);

            // Starting on a later page works by stepping forward dataPageToShow times; a value of
            // 2, for example, calls TrySelectNext twice.
            for (int i = 0; i < dataPageToShow; i++)
            {
                _vehicleModelItemsPanel.TrySelectNext();
            }
        }

        public void Uninitialize()
        {
            DisableLocalMultiplayerRoot();

            if (_vehiclePreviewModule != null)
            {
                _vehiclePreviewModule.VehicleSpawned -= OnVehicleSpawned;
                _vehiclePreviewModule = null;
            }

            if (_multiplayerEventSystem != null)
            {
                _multiplayerEventSystem.playerRoot = null;
            }

            if (_playerInput != null)
            {
                _playerInput.onActionTriggered -= OnActionTriggered;
                _playerInput = null;
            }

            _currentButtonData = null;
            _pendingVehicleSaveData = null;
            _selectedSaveData = null;

            if (_vehicleModelItemsPanel != null)
            {
                _vehicleModelItemsPanel.ButtonPressed -= OnButtonPressed;
                _vehicleModelItemsPanel.ButtonPreviewed -= OnButtonPreviewed;
            }

            // Leaves the panels in the browsing state, with the list shown and the
            // confirmed-vehicle panel hidden.
            EnableVehicleSelectedUI(false);
        }

        public GameObject GetFirstSelectable()
        {
            GameObject firstSelectable = _vehicleModelItemsPanel.GetFirstSelectable().gameObject;
            return firstSelectable;
        }

        public void SelectFirstSelectable()
        {
            GameObject firstSelectable = GetFirstSelectable();
            _multiplayerEventSystem.SetSelectedGameObject(firstSelectable);
        }

        /// <summary>
        /// Callers cannot await this async void method. The preview is requested only after any
        /// fade-in started here finishes, and an item must already have been highlighted, because
        /// its save data is read.
        /// </summary>
        public async void Refresh()
        {
            _vehicleModelItemsPanel.RefreshAllItemButtonList();

            if (!_isFading)
            {
                _isFading = true;
                await _backgroundFader.FadeInAsync(_fadeInDuration);
            }

            _pendingVehicleSaveData = _currentButtonData.VehicleSaveData;
            _vehiclePreviewHandler.RequestPreview(in _pendingVehicleSaveData);

            _vehicleSelectionPreviewedEvent?.Invoke(_currentButtonData);
        }

        public bool TrySelectPreviousPage()
        {
            if (_selectedSaveData != null)
            {
                return false;
            }

            return _vehicleModelItemsPanel.TrySelectPrevious();
        }

        public bool TrySelectNextPage()
        {
            if (_selectedSaveData != null)
            {
                return false;
            }

            return _vehicleModelItemsPanel.TrySelectNext();
        }

        public void CycleStatisticsPanel()
        {
            if (_selectedSaveData != null)
            {
                return;
            }

            _performancePartGaugesPanel.CycleTabGroup();
        }

        public void DisableLocalMultiplayerRoot()
        {
            if (_multiplayerEventSystem != null)
            {
                _multiplayerEventSystem.playerRoot = null;
            }
        }

        public void EnableVehicleSelectedUI(bool state)
        {
            // true shows the confirmed-vehicle panel and hides the browsing container and list;
            // false does the reverse.
            _vehicleSelectedPanel.SetActive(state);
            _vehicleSelectionUIContainer.SetActive(!state);
            _scrollablePanelCanvasGroup.alpha = state ? 0 : 1;
        }

        public void SetVehicleSelectedPanelVisibility(bool state)
        {
            _vehicleSelectedPanelCanvasGroup.alpha = state ? 1 : 0;
        }
        /// <summary>
        /// Unlike in Refresh, the fade-in and the statistics setup run concurrently and are awaited
        /// together; if no item has been highlighted, nothing happens.
        /// </summary>
        public async void InstantiateSelectedVehicle()
        {
            List<Task> taskList = new List<Task>();
            if (_currentButtonData != null)
            {
                if (!_isFading)
                {
                    _isFading = true;
                    taskList.Add(_backgroundFader.FadeInAsync(_fadeInDuration));
                }

                _pendingVehicleSaveData = _currentButtonData.VehicleSaveData;
                _vehiclePreviewHandler.RequestPreview(in _pendingVehicleSaveData);
                _vehicleSelectionPreviewedEvent?.Invoke(_currentButtonData);

                // SetupVehicleUI reads _pendingVehicleSaveData, so it must start after that field
                // is set above.
                taskList.Add(SetupVehicleUI());
                await Task.WhenAll(taskList);
            }
        }

        private void OnButtonPressed(ItemButton itemButton)
        {
            if (_currentButtonData != null)
            {
                _selectedSaveData = _currentButtonData.VehicleSaveData;

                // Restricting the event system's player root to the pressed button keeps this
                // player's navigation on it while the choice is locked.
                _multiplayerEventSystem.playerRoot = itemButton.gameObject;
                EnableVehicleSelectedUI(true);
                _vehicleSelectionChangedEvent?.Invoke(_currentButtonData);
            }
        }

        public void OnButtonPreviewed(ItemButton itemButton)
        {
            // A null button, or an item whose data is not vehicle selection data, is ignored.
            GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement vehicleSelectionDataElement = itemButton?.ItemButtonData as GameModes.Modules.RaceSelectionData.VehicleSelectionDataElement;
            if (vehicleSelectionDataElement != null)
            {
                if (_currentButtonData != null)
                {
                    _currentButtonData.IsFirstSelectedOverride = false;
                }

                _currentButtonData = vehicleSelectionDataElement;
                _currentButtonData.IsFirstSelectedOverride = true;

                // Restarting the timer means the new item must stay highlighted for the full delay
                // before Update previews it.
                _previewedVehicleInstantiationCurrentTimer = 0;
                _previewedVehicleInstantiationTimerDone = false;
            }
        }

        /// <summary>
        /// Fills the logo and gauges from the save data alone, computing the statistics
        /// asynchronously, so values can show before the spawned vehicle arrives; OnVehicleSpawned
        /// may later refill them from the actor.
        /// </summary>
        private async Task SetupVehicleUI()
        {
            VehicleConstructor vehicleConstructor = _pendingVehicleSaveData.VehicleModel.VehicleDescription.Gameplay.Constructor;
            _vehicleConstructorLogoHandler.Initialize(vehicleConstructor);
            GCU3VehicleCharacteristicsComputationData data = new GCU3VehicleCharacteristicsComputationData(_pendingVehicleSaveData);
            VehicleStatisticsData statisticsData = await new VehicleStatistics(_pendingVehicleSaveData, data).ComputeStatisticsAsync();
            await _performancePartGaugesPanel.FirstInitialize(statisticsData, _pendingVehicleSaveData);
            _performancePartGaugesPanel.gameObject.SetActive(true);
        }

        private void OnActionTriggered(InputAction.CallbackContext context)
        {
            // All input is ignored while the split menu module has a spawned menu whose context
            // exists but is not the most recent one, so a menu opened on top handles it instead.
            IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;
            gameMode.TryGetFirstModuleOfType(out SplitVehicleSelectionMenuModule splitVehicleSelectionMenuModule);
            if (splitVehicleSelectionMenuModule != null)
            {
                IGameModePrefabSpawnerModule<SplitVehicleSelectionMenu> prefabSpawnerModule = splitVehicleSelectionMenuModule;
                if (prefabSpawnerModule.PrefabInstance != null)
                {
                    BaseUIHandler prefabInstance = prefabSpawnerModule.PrefabInstance;
                    if (prefabInstance.MenuContext != null)
                    {
                        if (!MenuContextManager.Instance.IsLastContext(prefabInstance.MenuContext))
                        {
                            return;
                        }
                    }
                }
            }

            // Only a performed cancel is handled, and only while the preview module's spawned
            // instance exists.
            if (context.phase == InputActionPhase.Performed && context.action.name == _cancelActionReference.action.name && _vehiclePreviewModule.PrefabInstance)
            {
                // With nothing confirmed, cancel means leaving this screen, and the action is
                // reset after BackRequested is raised.
                if (_selectedSaveData == null)
                {
                    _onBackRequestedEvent?.Invoke();
                    context.action.Reset();
                    return;
                }

                // With a vehicle confirmed, cancel only unlocks it: listeners receive null,
                // navigation returns to this whole panel, and the browsing view is restored.
                _selectedSaveData = null;
                _vehicleSelectionChangedEvent?.Invoke(null);
                _multiplayerEventSystem.playerRoot = this.gameObject;
                EnableVehicleSelectedUI(false);
            }
        }

        private void OnVehicleSpawned(GCU3VehicleSaveData vehicleSaveData, VehicleActor vehicleActor)
        {
            // A spawn for any other save data is a stale preview and changes nothing.
            if (_pendingVehicleSaveData != vehicleSaveData)
            {
                return;
            }

            _performancePartGaugesPanel.gameObject.SetActive(true);
            VehicleStatisticsData statisticsData = vehicleActor.StatisticsModule.LatestData;
            _performancePartGaugesPanel.FirstInitialize(statisticsData, vehicleActor);
            _vehicleConstructorLogoHandler.Initialize(vehicleActor);

            // FirstVehiclesSpawned is raised at most once per Initialize, since Initialize resets
            // _firstVehicleSpawned.
            if (!_firstVehicleSpawned)
            {
                _firstVehicleSpawned = true;
                _firstVehiclesSpawnedEvent?.Invoke();
            }

            // Clearing _isFading after starting the fade-out lets the next preview start a new
            // fade-in.
            if (_pendingVehicleSaveData == vehicleSaveData)
            {
                _backgroundFader.FadeOut(_fadeOutDuration);
                _isFading = false;
            }
        }

        /// <summary>
        /// Debounces previews: the first highlighted item after Initialize is instantiated at once,
        /// and each later one only after staying highlighted for
        /// _previewedVehicleInstantiationTimeSecond; with 0.4 at 60 frames per second, that is
        /// about 24 frames.
        /// </summary>
        private void Update()
        {
            if (_currentButtonData == null)
            {
                return;
            }

            if (!_firstItemButtonPreviewed)
            {
                _firstItemButtonPreviewed = true;
                _previewedVehicleInstantiationTimerDone = true;
                InstantiateSelectedVehicle();
                return;
            }

            if (!_previewedVehicleInstantiationTimerDone)
            {
                _previewedVehicleInstantiationCurrentTimer += Time.deltaTime;
                if (_previewedVehicleInstantiationCurrentTimer >= _previewedVehicleInstantiationTimeSecond)
                {
                    _previewedVehicleInstantiationTimerDone = true;
                    InstantiateSelectedVehicle();
                }
            }
        }

        /// <summary>
        /// Uninitialize also runs on destruction, and clearing the event fields drops the
        /// subscribers of three of the four events.
        /// </summary>
        private void OnDestroy()
        {
            Uninitialize();
            _pendingVehicleSaveData = null;

            _vehicleSelectionChangedEvent = null;
            _vehicleSelectionPreviewedEvent = null;
            _onBackRequestedEvent = null;
        }
    }
}
