using Cysharp.Threading.Tasks;
using Drasario.Core.UI.Tools;
using Drasario.CoreUI;
using Drasario.Game.Actor;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Vehicle.Statistics;
using System;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// UI for the performance shop vehicle selection menu, which handles all generic
    /// components a vehicle model selection can have. This is handling the vehicle
    /// model selection menu as well as the corresponding stats as well as the vehicle
    /// spawning and updates.
    /// </summary>
    public sealed class PerformanceShopVehicleSelectionMenu : IEdgeBarsMenu<PerformanceShopVehicleSelectionMenuContext>, IToggleableUI
    {
        #region Serialized members

        [SerializeField]
        private ScrollableItemsPanelsContainer _vehicleModelItemsPanel = default;

        [SerializeField]
        private VehicleSpawner _vehicleSpawner = default;

        [SerializeField]
        private PerformancePartGaugesPanel _performancePartGaugesPanel = default;

        [SerializeField]
        private VehicleConstructorLogoHandler _vehicleConstructorLogoHandler = default;

        [Header("Background fader settings")]
        [SerializeField]
        private UIFader _backgroundFader = default;

        [SerializeField]
        private float _fadeInDuration = 0.1f;

        [SerializeField]
        private float _fadeOutDuration = 0.5f;

        /// <summary>
        /// Delay in seconds between focusing a new vehicle button and spawning its preview; the
        /// first preview skips it.
        /// </summary>
        [SerializeField]
        private float _previewedVehicleInstantiationTimeSecond = 0.4f;
        #endregion Serialized members

        #region Private members
        private VehicleSelectionDataElement _currentButtonData = null;
        private bool _firstInitializeDone = false;
        private CameraCloseUp _cameraCloseUp = null;
        private bool _isFading = false;
        private Transform _spawnTransform = null;
        private CancellationTokenSource _vehicleSpawnCTS = default;
        private bool _firstItemButtonPreviewed = false;
        private float _previewedVehicleInstantiationCurrentTimer = 0.0f;
        private bool _previewedVehicleInstantiationTimerDone = false;
        #endregion Private members

        #region Public properties
        public CameraCloseUp CameraCloseUp => _cameraCloseUp;
        #endregion Public properties

        #region Public events
        public event Action<GCU3VehicleSaveData> VehicleSelected
        {
            add
            {
                // Removing before adding means one handler is never registered twice.
                _vehicleSelectedEvent -= value;
                _vehicleSelectedEvent += value;
            }

            remove
            {
                _vehicleSelectedEvent -= value;
            }
        }
        private Action<GCU3VehicleSaveData> _vehicleSelectedEvent = default;
        #endregion Public events

        #region User interactions

        /// <summary>
        /// Reacts when a button from the vehicle model selection is pressed
        /// </summary>
        /// <param name="itemButton">The vechicle selection button that has been pressed</param>
        public void OnButtonPressed(ItemButton itemButton)
        {
            // Anything other than a vehicle selection button clears the current data and is
            // ignored.
            _currentButtonData = itemButton?.ItemButtonData as VehicleSelectionDataElement;
            if (_currentButtonData == null)
            {
                return;
            }

            // Trigger the initialization of the UI by sending it back to the Performance shop root menu
            _vehicleSelectedEvent?.Invoke(_currentButtonData.VehicleSaveData);
        }

        /// <summary>
        /// Reacts when a button is previewed (focused) in the vehicle selection
        /// </summary>
        /// <param name="itemButton">The vechicle selection button that has been previewed</param>
        public void OnButtonPreviewed(ItemButton itemButton)
        {
            if (itemButton?.ItemButtonData is VehicleSelectionDataElement vehicleSelectionDataElement)
            {
                _currentButtonData = vehicleSelectionDataElement;
                // Every new preview restarts the delay, so quick scrolling spawns only the vehicle
                // that stays focused.
                _previewedVehicleInstantiationCurrentTimer = 0.0f;
                _previewedVehicleInstantiationTimerDone = false;
            }
        }

        /// <summary>
        /// Reacts when the vehicle SDK has finished to setup a vehicle model, at this point we can initialize
        /// all the other panels with the vehicle model ready datas
        /// </summary>
        /// <param name="vehicleActor">The vehicle actor that has just been spwaned and setup by the vehicle SDK</param>
        private void OnVehicleSpawned(VehicleActor vehicleActor)
        {
            // Passing false keeps the local transform, so the vehicle takes the spawn point's
            // position.
            vehicleActor.transform.SetParent(_spawnTransform, false);
            GCU3VehicleSaveData saveData = vehicleActor.SaveData as GCU3VehicleSaveData;

            //Make gauges visible again
            _performancePartGaugesPanel.gameObject.SetActive(true);

            //Init all UI performance modules
            VehicleStatisticsData statisticsData = vehicleActor.StatisticsModule.LatestData;
            _performancePartGaugesPanel.FirstInitialize(statisticsData, vehicleActor);
            _vehicleConstructorLogoHandler.Initialize(vehicleActor);
            _backgroundFader.FadeOut(_fadeOutDuration);
            // Clearing this lets the next spawn fade the background in again.
            _isFading = false;
        }

        /// <summary>
        /// Initialize the elements from the vehicle selection panels
        /// </summary>
        /// <param name="data">Data containing the informations that will be displayed in the vehicle selection</param>
        /// <param name="vehicleSpawn">The spawnpoint where will be instantiated the vehicle ready to present</param>
        public void Initialize(in ScrollableItemsData data, Transform vehicleSpawn)
        {
            if (!_firstInitializeDone)
            {
                _firstInitializeDone = true;
            }

            _firstItemButtonPreviewed = false;

            //Make gauges invisible at first, they will only be re-enabled when a vehicle is put in them.
            _performancePartGaugesPanel.gameObject.SetActive(false);

            // Hide calls Uninitialize, which removes these handlers; without that, each Initialize
            // would add them once more.
            _vehicleSpawner.ActorSpawned += OnVehicleSpawned;
            _spawnTransform = vehicleSpawn;

            //Init selection menu
            _vehicleModelItemsPanel.ButtonPressed += OnButtonPressed;
            _vehicleModelItemsPanel.ButtonPreviewed += OnButtonPreviewed;
            // This also clears the flag above, so Update spawns the first focused vehicle straight
            // away.
            _vehicleModelItemsPanel.InitializeFromData(in data, false, null);
        }

        /// <summary>
        /// Hides this menu, we need to disable focus on it, to be able to focus the previous menu
        /// </summary>
        public override void Hide()
        {
            if (_vehicleSpawner != null && _vehicleSpawner.SpawnedActors != null)
            {
                foreach (VehicleActor vehicleActor in _vehicleSpawner.SpawnedActors)
                {
                    ((IActor)vehicleActor).Deactivate();
                }
            }

            // Actors are deactivated before the handlers are removed, and before the base hide.
            Uninitialize();
            base.Hide();
        }

        /// <summary>
        /// Reacts to a button pad next page action within that menu
        /// </summary>
        /// <returns>True if the button pad action is handled in that menu, false otherwise</returns>
        public bool TrySelectNextPage()
        {
            return _vehicleModelItemsPanel.TrySelectNext();
        }

        /// <summary>
        /// Reacts to a button pad previous page action within that menu
        /// </summary>
        /// <returns>True if the button pad action is handled in that menu, false otherwise</returns>
        public bool TrySelectPreviousPage()
        {
            return _vehicleModelItemsPanel.TrySelectPrevious();
        }

        public override GameObject GetFirstSelectable()
        {
            // By default, a menu will focus on its root panel upon awake, while a panel will focus its first panel content.
            // Thus, forcing a focus on a panel will require a manual focus event that will break if this panel never sent
            // an awake event, delaying this way the focus event. Providing an override by the panel will result
            // in a nicer integration.

            if (_vehicleModelItemsPanel != null)
            {
                global::UnityEngine.UI.Selectable itemsPanelFirstSelectable = _vehicleModelItemsPanel.GetFirstSelectable();

                if (itemsPanelFirstSelectable != null)
                {
                    return itemsPanelFirstSelectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }

        /// <summary>
        /// Switch the statistics panel Gauges or Charts
        /// </summary>
        public void CycleStatisticsPanel()
        {
            _performancePartGaugesPanel.CycleTabGroup();
        }

        /// <summary>
        /// Reset data and unsubscribes from events
        /// </summary>
        private void Uninitialize()
        {
            if (_vehicleSpawner != null)
            {
                _vehicleSpawner.ActorSpawned -= OnVehicleSpawned;
            }

            _currentButtonData = null;

            _vehicleSpawnCTS?.Cancel();
            _vehicleSpawnCTS = null;

            if (_isFading)
            {
                _isFading = false;
                if (_backgroundFader != null)
                {
                    _backgroundFader.FadeOut(_fadeOutDuration);
                }
            }

            if (_vehicleModelItemsPanel != null)
            {
                _vehicleModelItemsPanel.ButtonPressed -= OnButtonPressed;
                _vehicleModelItemsPanel.ButtonPreviewed -= OnButtonPreviewed;
            }
        }

        /// <summary>
        /// Store locally the camera close up
        /// </summary>
        public void SetCloseUpCamera(CameraCloseUp cameraCloseUp)
        {
            _cameraCloseUp = cameraCloseUp;
        }

        /// <summary>
        /// Instantiate the preview vehicle when a new model has been highlighted in the vehicle selection.
        /// This will trigger the vehicle SDK instantation and the statistics update of the current vehicle.
        /// </summary>
        public async void InstantiateSelectedVehicle()
        {
            if (_currentButtonData != null)
            {
                // Starting a new spawn cancels the earlier one, so only the last request finishes.
                _vehicleSpawnCTS?.Cancel();
                _vehicleSpawnCTS = new CancellationTokenSource();
                CancellationToken cancellationToken = _vehicleSpawnCTS.Token;

                // The fade runs only when no fade is pending; _isFading is cleared only when a
                // vehicle has spawned.
                if (!_isFading)
                {
                    _isFading = true;
                    await _backgroundFader.FadeInAsync(_fadeInDuration);
                    // A newer call may have started during the fade; that call takes over the
                    // spawn.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }
                }

                try
                {
                    await _vehicleSpawner.SpawnVehicle(_currentButtonData.VehicleSaveData, cancellationToken, true);
                }
                catch (OperationCanceledException) { }
            }
        }
        #endregion User interactions

        #region Base implementation

        /// <summary>
        /// Starts the instantiation of the first vehicle present in the vehicle selection (the one focused when the menu is opened)
        /// </summary>
        protected override void Update()
        {
            base.Update();

            // Nothing is spawned until a vehicle button has been focused or pressed.
            if (_currentButtonData == null)
            {
                return;
            }

            if (!_firstItemButtonPreviewed)
            {
                _firstItemButtonPreviewed = true;
                // We deactive the delay: 
                _previewedVehicleInstantiationTimerDone = true;
                InstantiateSelectedVehicle();
                return;
            }

            if (!_previewedVehicleInstantiationTimerDone)
            {
                // The timer uses the frame delta time; for example, with a 0.4 s delay at 60 fps
                // the spawn starts after about 24 frames.
                _previewedVehicleInstantiationCurrentTimer += Time.deltaTime;
                if (_previewedVehicleInstantiationCurrentTimer >= _previewedVehicleInstantiationTimeSecond)
                {
                    _previewedVehicleInstantiationTimerDone = true;
                    InstantiateSelectedVehicle();
                }
            }
        }

        /// <summary>
        /// Unsubscribes from events and reset all locally stored data
        /// </summary>
        protected override void OnDestroy()
        {
            Uninitialize();
            // Listeners are dropped outright, since the menu is being destroyed.
            _vehicleSelectedEvent = null;
            _cameraCloseUp = null;
            base.OnDestroy();
        }
        #endregion Base implementation
    }
}
