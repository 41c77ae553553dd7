/*
 * Drives one display spot in the car dealer: it spawns a vehicle or a cover model at its hotspot,
 * shows the shared station menu when selected, and previews or applies paints on the spawned
 * actor. SetupCarDealerStationOperation calls Initialize, then SpawnVehicle or SpawnVehicleCove,
 * and waits on OnVehicleSpawned. Select hooks the menu and waits for the main camera blend before
 * showing it. Unselect, also run when the menu hides, restores the saved paints, ends the close-up
 * and drops those hooks. OnDestroy releases the subscriptions still held.
 */
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Game.Camera;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.CarDealer;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.Vehicle.Configuration;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System;
using UnityEngine;

namespace Drasario.GCU3.GameModes.CarDealer
{
    using Racing = Drasario.Racing;
    public sealed class CarDealerStation : MonoBehaviour, ICursorNavigatorSelectable
    {
        public CameraCloseUp CameraCloseUp => _cameraCloseUpFollower.CameraCloseUp;
        public VehicleActor CurrentActor => _spawnedActor;
        /// <summary>
        /// Zone of the current paint, set from the paint's main zone. Listeners are told only when
        /// the value actually changes.
        /// </summary>
        public VehiclePaintZone SelectedVehiclePaintZone 
        {
            get => _selectedVehiclePaintZone;
            private set
            {
                if (_selectedVehiclePaintZone != value)
                {
                    _selectedVehiclePaintZone = value;
                    _selectedZoneChangedEvent?.Invoke(_selectedVehiclePaintZone);
                }
            }
        }

        /// <summary>
        /// Each add first removes the same handler, so subscribing twice leaves one registration
        /// and one call per raise. The other two events below follow the same rule.
        /// </summary>
        public event Action<VehiclePaintZone> OnSelectedZoneChanged
        {
            add
            {
                _selectedZoneChangedEvent -= value;
                _selectedZoneChangedEvent += value;
            }
            remove
            {
                _selectedZoneChangedEvent -= value;
            }
        }
        public event Action OnVehicleSpawned
        {
            add
            {
                _vehicleSpawnedEvent -= value;
                _vehicleSpawnedEvent += value;
            }
            remove
            {
                _vehicleSpawnedEvent -= value;
            }
        }
        public event Action<CarDealerStation> OnMenuShown
        {
            add
            {
                _onMenuShownEvent -= value;
                _onMenuShownEvent += value;
            }
            remove
            {
                _onMenuShownEvent -= value;
            }
        }

        [SerializeField]
        private VehicleSpawner _vehicleSpawner = default;
        [SerializeField]
        private CameraCloseUpTransformFollower _cameraCloseUpFollower = default;
        [SerializeField]
        private Transform _carHotspot = default;
        /// <summary>
        /// Offset passed with the hotspot to the close-up camera's LookAtTarget in Initialize.
        /// </summary>
        [SerializeField]
        private Vector3 _wantedAt = new Vector3(1, 0, 1);

        /// <summary>
        /// Shared menu taken from the menu container module. It is null until that module's prefab
        /// exists.
        /// </summary>
        private CarDealerStationMenu _carDealerStationMenu;

        private VehicleActor _spawnedActor;

        private GameObject _vehicleCoverInstance;
        private VehiclePaintZone _selectedVehiclePaintZone;

        /// <summary>
        /// Main camera frame whose blend-finished event is awaited before the menu is shown. It is
        /// null when no wait is pending.
        /// </summary>
        private CameraManagerFrame _cameraManagerFrame;

        private Action<VehiclePaintZone> _selectedZoneChangedEvent;
        private Action _vehicleSpawnedEvent;
        private Action<CarDealerStation> _onMenuShownEvent;

        private void OnDestroy()
        {
            if (_vehicleSpawner != null)
            {
                _vehicleSpawner.ActorSpawned -= OnActorSpawned;
            }

            if (_vehicleCoverInstance != null)
            {
                Destroy(_vehicleCoverInstance);
                _vehicleCoverInstance = null;
            }

            if (_carDealerStationMenu != null)
            {
                _carDealerStationMenu.MenuHidden -= Unselect;
                _carDealerStationMenu.OnElementPressed -= OnDataElementPressed;
                _carDealerStationMenu.OnElementPreviewed -= OnDataElementPreviewed;
                _carDealerStationMenu.OnElementLostFocus -= OnDataElementLost;
                _carDealerStationMenu = null;
            }

            if (_cameraManagerFrame != null)
            {
                _cameraManagerFrame.CameraBlendingFinishedEvent -= OnCameraTravelFinished;
                _cameraManagerFrame = null;
            }

            _selectedVehiclePaintZone = null;
            _selectedZoneChangedEvent = null;
            _vehicleSpawnedEvent = null;
            _spawnedActor = null;
        }

        /// <summary>
        /// Returns false and changes nothing for non-paint elements and for paints of another
        /// vehicle description. A locked paint still moves the selected zone to its main zone but
        /// is not applied, so the method returns false after that step. Otherwise the paint goes on
        /// the actor, written to save data only when applyToSave is true, and its localized name is
        /// shown. A spawned actor is needed.
        /// </summary>
        private bool SwitchPaint(Modules.ScrollableItemsData.IDataElement dataElement, bool applyToSave)
        {
            if (dataElement is not VehiclePaintItemDataElement paintRowDataElement 
                || paintRowDataElement.VehicleDescriptionId != _spawnedActor.VehicleModel.VehicleDescription.UniqueId)
            {
                return false;
            }

            SelectedVehiclePaintZone = paintRowDataElement.PaintPalette.GetMainZone();

            if (paintRowDataElement.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked)
            {
                return false;
            }

            (_spawnedActor.CustomizationModule as Racing.Actor.VehicleActor.VehicleActorCustomizationModule).SwitchPaint(paintRowDataElement.PaintPalette, applyToSave);
            _carDealerStationMenu.SetPaintLocalizedName(paintRowDataElement.PaintPalette.LocalizedName.Identifier);
            return true;
        }

        /// <summary>
        /// Clears the shown paint name, then reapplies and saves every paint recorded in the
        /// actor's save data, which undoes any preview. Saved paints the vehicle description can't
        /// find are skipped. Without a spawned actor, only the name is cleared.
        /// </summary>
        private void ResetVehicleCustomization()
        {
            _carDealerStationMenu.SetPaintLocalizedName(string.Empty);

            if (_spawnedActor == null)
            {
                return;
            }

            var customizationModule = _spawnedActor.CustomizationModule as Racing.Actor.VehicleActor.VehicleActorCustomizationModule;

            foreach (var paintSaveData in _spawnedActor.SaveData.PaintsData)
            {
                var paintPallet = _spawnedActor.VehicleModel.VehicleDescription.FindPaint(paintSaveData.AppliedPaintUniqueID);
                if (paintPallet != null)
                {
                    customizationModule.SwitchPaint(paintPallet, true);
                }
            }
        }

        /// <summary>
        /// Takes the menu now if the container prefab is already instantiated, otherwise when it
        /// gets instantiated. Without the container module, the menu stays null.
        /// </summary>
        public void Initialize()
        {
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<CarDealerMenuContainerModule>(out var carDealerMenuContainerModule))
            {
                if (carDealerMenuContainerModule.PrefabInstance != null)
                {
                    _carDealerStationMenu = carDealerMenuContainerModule.PrefabInstance.CarDealerStationMenu;
                }
                else
                {
                    carDealerMenuContainerModule.PrefabInstantiated += (CarDealerMenuContainer prefabInstance) =>
                    {
                        _carDealerStationMenu = prefabInstance.CarDealerStationMenu;
                    };
                }
            }

            _cameraCloseUpFollower.CameraCloseUp.LookAtTarget(_carHotspot, _wantedAt, 0.5f);
        }

        /// <summary>
        /// Raises the zone-changed event with null so listeners drop their zone focus. The stored
        /// zone itself is not changed.
        /// </summary>
        public void CancelCameraPartFocus()
        {
            _selectedZoneChangedEvent?.Invoke(null);
        }

        /// <summary>
        /// Needs a spawned actor. The close-up follower tracks the actor's transform and leaves
        /// vista mode, and every ICloseUpBehavior under this station is started with the follower.
        /// </summary>
        public void StartCloseUp()
        {
            _cameraCloseUpFollower.gameObject.SetActive(true);
            SetVistaMode(false);

            _cameraCloseUpFollower.FollowTransform(_spawnedActor.transform);
            ICloseUpBehavior[] closeUpBehaviors = gameObject.GetComponentsInChildren<ICloseUpBehavior>();
            foreach (var behavior in closeUpBehaviors)
            {
                behavior.StartCloseUp(_cameraCloseUpFollower); 
            }
            
        }

        /// <summary>
        /// The back sound plays only when a UI sound manager exists. Each ICloseUpBehavior under
        /// this station is then ended with false.
        /// </summary>
        public void EndCloseUp()
        {
            _cameraCloseUpFollower.CameraCloseUp.gameObject.SetActive(false);
            _cameraCloseUpFollower.gameObject.SetActive(false);

            if (UISoundManagerFMOD.HasInstance)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.BackHomeMenu);
            }
            ICloseUpBehavior[] closeUpBehaviors = gameObject.GetComponentsInChildren<ICloseUpBehavior>();

            foreach (var closeUpBehavior in closeUpBehaviors)
            {
                closeUpBehavior.EndCloseUp(false);
            }
        }

        public void SetVistaMode(bool isInVistaView)
        {
            _cameraCloseUpFollower.SetVistaMode(isInVistaView);
        }

        /// <summary>
        /// The spawned handler is attached before the spawn starts, so the actor is caught however
        /// soon it arrives. Because the method is async void, the caller learns of completion only
        /// through OnVehicleSpawned.
        /// </summary>
        public async void SpawnVehicle(VehiclePreset preset)
        {
            var saveData = preset.GenerateVehicleSaveData();

            _vehicleSpawner.ActorSpawned += OnActorSpawned;
            await _vehicleSpawner.SpawnVehicle(saveData, default, true);
        }

        public void SpawnVehicleCove(GameObject vehicleCover)
        {
            // The cover is parented to the hotspot and destroyed in OnDestroy.
            _vehicleCoverInstance = Instantiate(vehicleCover, _carHotspot);
        }

        /// <summary>
        /// Order matters: the menu is initialized with this station and hooked before the first
        /// paint panel is selected. Any earlier camera wait is dropped. If the menu is already
        /// shown, nothing is awaited; otherwise the menu appears once the main camera frame
        /// finishes blending.
        /// </summary>
        public void Select()
        {
            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.OpenCarSelectionMenu);
            _carDealerStationMenu.Initialize(this);

            _carDealerStationMenu.MenuHidden += Unselect;
            _carDealerStationMenu.OnElementPressed += OnDataElementPressed;
            _carDealerStationMenu.OnElementPreviewed += OnDataElementPreviewed;
            _carDealerStationMenu.OnElementLostFocus += OnDataElementLost;

            _carDealerStationMenu.PaintScrollableItemsPanelContainer.SelectFirstPanel();

            if (_cameraManagerFrame != null)
            {
                _cameraManagerFrame.CameraBlendingFinishedEvent -= OnCameraTravelFinished;
            }

            if (_carDealerStationMenu.IsShown)
            {
                _cameraManagerFrame = null;
                return;
            }

            _cameraManagerFrame = CameraManager.Instance.GetMainFrame();
            _cameraManagerFrame.CameraBlendingFinishedEvent += OnCameraTravelFinished;
        }

        /// <summary>
        /// Unhooks first, so the menu is shown once per Select, then passes this station to
        /// OnMenuShown listeners.
        /// </summary>
        private void OnCameraTravelFinished()
        {
            if (_cameraManagerFrame != null)
            {
                _cameraManagerFrame.CameraBlendingFinishedEvent -= OnCameraTravelFinished;
            }
            _carDealerStationMenu.Show();

            _onMenuShownEvent?.Invoke(this);
        }

        /// <summary>
        /// Also runs from the menu's hidden event, which Select hooks. Saved paints are restored
        /// before the close-up ends.
        /// </summary>
        public void Unselect()
        {
            ResetVehicleCustomization();
            EndCloseUp();

            _carDealerStationMenu.MenuHidden -= Unselect;
            _carDealerStationMenu.OnElementPressed -= OnDataElementPressed;
            _carDealerStationMenu.OnElementPreviewed -= OnDataElementPreviewed;
            _carDealerStationMenu.OnElementLostFocus -= OnDataElementLost;

            if (_cameraManagerFrame != null)
            {
                _cameraManagerFrame.CameraBlendingFinishedEvent -= OnCameraTravelFinished;
            }
        }

        private void OnDataElementPreviewed(Modules.ScrollableItemsData.IItemDataElement dataElement)
        {
            SwitchPaint(dataElement, false);
        }

        /// <summary>
        /// Pressing applies the paint to save data, then re-initializes the menu with this station.
        /// </summary>
        private void OnDataElementPressed(Modules.ScrollableItemsData.IItemDataElement dataElement)
        {
            SwitchPaint(dataElement, true);
            _carDealerStationMenu.Initialize(this);
        }

        /// <summary>
        /// Losing focus on an element drops any preview by restoring the saved paints.
        /// </summary>
        private void OnDataElementLost(GameObject gameObject)
        {
            ResetVehicleCustomization();
        }

        /// <summary>
        /// Stores the actor before raising the event, so listeners such as the setup operation can
        /// read CurrentActor.
        /// </summary>
        private void OnActorSpawned(VehicleActor actor)
        {
            _spawnedActor = actor;
            _vehicleSpawnedEvent?.Invoke();
        }
    }
}
