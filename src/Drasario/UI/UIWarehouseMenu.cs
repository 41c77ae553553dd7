/*
 * A menu that drives the warehouse panel. It chooses Locked, Empty or Occupied from the shop's
 * permissions, then restyles and unlocks or locks the TouchTranslator slider and the shortcut
 * button to match. It also passes vehicle drag-outs from its vehicle selector on to
 * VehicleDraggedOut subscribers. Awake creates the selector and subscribes to the shop's
 * permission, vehicle and progression-flag changes. Each of those changes, and EnableUI(true),
 * leads to RefreshState. OnDestroy removes those subscriptions and clears references. The static
 * CanDeviceOpenWarehouse separately checks whether the current shop sequence allows opening.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using GTSProfile;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.UI.PerformanceShop;

namespace Drasario.UI
{
    public class UIWarehouseMenu : IMenu
    {
        /// <summary>
        /// SetCurrentState has no case for Disabled; it is only the default value that
        /// _currentState starts with.
        /// </summary>
        public enum State
        {
            Disabled,
            Empty,
            Occupied,
            Locked
        }

        public delegate void CarDraggedOutEvent(GTSVehicleProfile vehicleProfile, CarDragControlStyle controlStyle);

        [SerializeField] private TouchTranslator _touchTranslator;
        [SerializeField] private UIVehicleSelector _vehicleSelectorPrefab;
        [SerializeField, HideInInspector] private RectTransform _vehicleSelectorTransform;

        [SerializeField, HideInInspector] private Camera _carCamera;
        [SerializeField, HideInInspector] private RectTransform _panelCar;
        [SerializeField, HideInInspector] private RectTransform _panelShortcutButton;

        [SerializeField, HideInInspector] private Sprite _spriteNormalEmpty;
        [SerializeField, HideInInspector] private Sprite _spritePressedEmpty;

        [SerializeField, HideInInspector] private Sprite _spriteNormalOccupied;
        [SerializeField, HideInInspector] private Sprite _spritePressedOccupied;

        [SerializeField, HideInInspector] private Sprite _spriteNormalLocked;
        [SerializeField, HideInInspector] private Sprite _spritePressedLocked;

        private UIVehicleSelector _vehicleSelectorUI;

        /// <summary>
        /// Starts as Disabled, so the first SetCurrentState call with any other state always
        /// applies its styling.
        /// </summary>
        private State _currentState;
        private PerformanceShopGameMode _shop;
        private GCU3PerformanceShopSaveData _performanceShopProfile;
        /// <summary>
        /// A running coroutine handle; RefreshStoredVehicles stops it and sets it back to null.
        /// </summary>
        private CoroutineEx _vehicleSelectorDataCoroutine;
        private CarDraggedOutEvent _carDraggedOutEvent;
        /// <summary>
        /// OnDestroy deletes this and then nulls it.
        /// </summary>
        private Preventer<object> _cancelPreventer = new Preventer<object>();

        /// <summary>
        /// Removing before adding means a handler added twice is still registered only once.
        /// </summary>
        public event CarDraggedOutEvent VehicleDraggedOut { add { _carDraggedOutEvent -= value; _carDraggedOutEvent += value; } remove { _carDraggedOutEvent -= value; } }

        public TouchTranslator TouchTranslator { set { _touchTranslator = value; } get { return _touchTranslator; } }
        public UIVehicleSelector VehicleSelectorPrefab { set { _vehicleSelectorPrefab = value; } get { return _vehicleSelectorPrefab; } }
        public RectTransform VehicleSelectorTransform { set { _vehicleSelectorTransform = value; } get { return _vehicleSelectorTransform; } }
        public Camera CarCamera { set { _carCamera = value; } get { return _carCamera; } }
        public RectTransform PanelCar { set { _panelCar = value; } get { return _panelCar; } }
        public RectTransform PanelShortcutButton { set { _panelShortcutButton = value; } get { return _panelShortcutButton; } }
        public Sprite SpriteNormalEmpty { set { _spriteNormalEmpty = value; } get { return _spriteNormalEmpty; } }
        public Sprite SpritePressedEmpty { set { _spritePressedEmpty = value; } get { return _spritePressedEmpty; } }
        public Sprite SpriteNormalOccupied { set { _spriteNormalOccupied = value; } get { return _spriteNormalOccupied; } }
        public Sprite SpritePressedOccupied { set { _spritePressedOccupied = value; } get { return _spritePressedOccupied; } }
        public Sprite SpriteNormalLocked { set { _spriteNormalLocked = value; } get { return _spriteNormalLocked; } }
        public Sprite SpritePressedLocked { set { _spritePressedLocked = value; } get { return _spritePressedLocked; } }

        public UIVehicleSelector VehicleSelectorUI { get { return _vehicleSelectorUI; } }

        public Preventer<object> CancelPreventer { get { return _cancelPreventer; } }

        protected override void Awake()
        {
            base.Awake();

            // The guard keeps Awake from creating a second selector if this field is already set.
            if (_vehicleSelectorUI == null)
            {
                _vehicleSelectorUI = GameObject.Instantiate(_vehicleSelectorPrefab);
                _vehicleSelectorUI.OnVehicleSelected += OnVehicleSelected;
                _vehicleSelectorUI.VehicleDraggedOut += OnVehicleDraggedOutByMouse;
                // Passing false keeps the prefab's own local layout under the new parent instead
                // of keeping its world position.
                _vehicleSelectorUI.transform.SetParent(_vehicleSelectorTransform, false);
            }
            // Without a running shop mode, _shop stays null and RefreshState returns without
            // changing state.
            if (PerformanceShopGameMode.Current != null)
            {
                _shop = PerformanceShopGameMode.Current;
                _shop.PermissionsChanged += OnPermissionsChanged;
                _shop.CurrentVehiclesChanged += OnShopVehiclesChanged;
                _performanceShopProfile = _shop.PerformanceShopSaveData;
                _performanceShopProfile.OnProgressionFlagsValueChanged += OnProgressionFlagsChanged;
            }

            // Removing first prevents a double subscription if the translator already holds this
            // handler.
            _touchTranslator.StateChanged -= OnTranslatorStateChange;
            _touchTranslator.StateChanged += OnTranslatorStateChange;
        }

        public override void EnableUI(bool enable)
        {
            base.EnableUI(enable);

            // Only enabling refreshes the panel; disabling leaves the last state in place.
            if (enable)
            {
                RefreshStoredVehicles();
                RefreshState();
            }
        }

        protected override void OnDestroy()
        {
            // The null check, together with the assignment below, makes a second OnDestroy skip
            // the delete.
            if (_cancelPreventer != null)
            {
                ((IPreventer<object>)_cancelPreventer).Delete();
                _cancelPreventer = null;
            }
            if (_shop != null)
            {
                _shop.PermissionsChanged -= OnPermissionsChanged;
                _shop.CurrentVehiclesChanged -= OnShopVehiclesChanged;
                _shop = null;
            }
            if (_performanceShopProfile != null)
            {
                _performanceShopProfile.OnProgressionFlagsValueChanged -= OnProgressionFlagsChanged;
                _performanceShopProfile = null;
            }
            if (_vehicleSelectorUI != null)
            {
                _vehicleSelectorUI.OnVehicleSelected -= OnVehicleSelected;
                // The selector was created by this menu in Awake, so its GameObject is destroyed
                // here along with the menu.
                GameObject.Destroy(_vehicleSelectorUI.gameObject);
                _vehicleSelectorUI = null;
            }
            if (_touchTranslator != null)
            {
                _touchTranslator.StateChanged -= OnTranslatorStateChange;
            }

            _touchTranslator = null;
            _vehicleSelectorPrefab = null;
            _vehicleSelectorTransform = null;
            _carCamera = null;
            _panelCar = null;
            _spriteNormalEmpty = null;
            _spritePressedEmpty = null;
            _spriteNormalOccupied = null;
            _spritePressedOccupied = null;
            _spriteNormalLocked = null;
            _spritePressedLocked = null;
            _carDraggedOutEvent = null;

            base.OnDestroy();
        }

        public void ForceOpen()
        {
            // Moves the translator to its maximum position; ForceClose moves it to its minimum.
            this.TouchTranslator.ForceMax();
        }

        public void ForceClose()
        {
            this.TouchTranslator.ForceMin();
        }

        /// <summary>
        /// Returns false before any shop state is read when there is no main device.
        /// </summary>
        public static bool CanDeviceOpenWarehouse()
        {
            if (!((IInputManager)InputManager.Instance).HasMainDevice)
            {
                return false;
            }

            GCU3PerformanceShopSaveData performanceShopProfile = PerformanceShopGameMode.Current.PerformanceShopSaveData;

            // We have to check if we can open the garage menu, don't want to open it when it shouldn't be opened
            if (PerformanceShopGameMode.Current.Warehouse.WarehouseMenu != null
                && PerformanceShopGameMode.Current.Warehouse.GetStoredVehiclesCount() > 0
                && PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.WithdrawFromWarehouse)
                && performanceShopProfile.PerformanceShopProgressionFlags.HasFlag(ProgressionFlags.WarehouseOpened))
            {
                bool canOpen = false;

                // Only the sequence on top of the sequencer matters. Free roam always allows
                // opening; a selected building allows it only in Contextual selection mode.
                ISequence peekSequence = PerformanceShopGameMode.Current.Sequencer.PeekSequence;
                if (peekSequence is FreeRoamSequence)
                {
                    canOpen = true;
                }

                if (peekSequence is BuildingSelectedSequence)
                {
                    BuildingSelectedSequence bss = (BuildingSelectedSequence)peekSequence;
                    if (bss.Selected != null && bss.Selected.CurrentSelectionMode == IBuilding.IBuildingSelectionMode.Contextual)
                    {
                        canOpen = true;
                    }
                }

                return canOpen;
            }
            return false;
        }

        /// <summary>
        /// The caller picks the control style, and the profile comes from the selector's current
        /// selection.
        /// </summary>
        public void DragVehicleOut(CarDragControlStyle carDragControlStyle)
        {
            if (_carDraggedOutEvent != null)
            {
                _carDraggedOutEvent(_vehicleSelectorUI.SelectedVehicleData.VehicleProfile, carDragControlStyle);
            }
        }

        /// <summary>
        /// Stops any pending selector-data coroutine. Clearing the handle makes a second call a
        /// no-op.
        /// </summary>
        private void RefreshStoredVehicles()
        {
            if (_vehicleSelectorDataCoroutine != null)
            {
                CoroutineManager.Stop(_vehicleSelectorDataCoroutine);
                _vehicleSelectorDataCoroutine = null;
            }
        }

        private void SetCurrentState(State newState)
        {
            // Asking for the current state again does nothing, so sprites, Show and ForceClose are
            // not applied again.
            if (newState != _currentState)
            {
                _currentState = newState;

                switch (_currentState)
                {
                    // Empty keeps the panel visible but stops the slider from moving and hides the
                    // shortcut button.
                    case State.Empty:
                        SetTranslatorSprites(SpriteNormalEmpty, SpritePressedEmpty);
                        this.TouchTranslator.CanTranslate = false;
                        this.TouchTranslator.interactable = false;
                        _panelShortcutButton.gameObject.SetActive(false);

                        // Show is called only when the menu is not already enabled.
                        if (!Enabled)
                        {
                            Show();
                        }
                        break;
                    case State.Occupied:
                        SetTranslatorSprites(SpriteNormalOccupied, SpritePressedOccupied);
                        this.TouchTranslator.CanTranslate = true;
                        this.TouchTranslator.interactable = true;
                        _panelShortcutButton.gameObject.SetActive(true);

                        if (!Enabled)
                        {
                            Show();
                        }
                        break;
                    // ForceClose runs before Hide, so the slider is left at its minimum while
                    // hidden.
                    case State.Locked:
                        SetTranslatorSprites(SpriteNormalLocked, SpritePressedLocked);
                        ForceClose();
                        Hide();
                        this.TouchTranslator.CanTranslate = false;
                        this.TouchTranslator.interactable = false;
                        _panelShortcutButton.gameObject.SetActive(false);
                        break;
                }
            }
        }

        private void RefreshState()
        {
            if (_shop == null)
            {
                return;
            }

            // Deposit and withdraw permissions are passed together as one combined flag value.
            if (!_shop.IsWarehouseOpened(PermissionFlags.DepositToWarehouse | PermissionFlags.WithdrawFromWarehouse))
            {
                SetCurrentState(State.Locked);
            }
            else
            {
                // The state stays unchanged when no selector instance exists.
                if (VehicleSelectorUI != null)
                {
                    List<Racing.Vehicle.Save.VehicleSaveData> playerStoredVehicles = new List<Racing.Vehicle.Save.VehicleSaveData>();

                    if (playerStoredVehicles.Count == 0)
                    {
                        SetCurrentState(State.Empty);
                    }
                    else
                    {
                        SetCurrentState(State.Occupied);
                    }
                }
            }
        }

        /// <summary>
        /// Min and max share one sprite, so only the pressed look changes and the handle looks the
        /// same at either end.
        /// </summary>
        private void SetTranslatorSprites(Sprite normal, Sprite pressed)
        {
            this.TouchTranslator.MinSprite = normal;
            this.TouchTranslator.MaxSprite = normal;
            this.TouchTranslator.MinPressedSprite = pressed;
            this.TouchTranslator.MaxPressedSprite = pressed;
        }

        private void OnVehicleSelectorInitializationFinished(List<VehicleSelectorData> vehicleSelectorDataList, VehicleSelectorData defaultVehicleSelectorData)
        {

        }

        private void OnVehicleSelected(VehicleSelectorData vehicleData, UIVehicleSelector vehicleSelector)
        {
        }

        /// <summary>
        /// Triggered by the selector's drag-out event; it always reports the Touch control style.
        /// </summary>
        private void OnVehicleDraggedOutByMouse()
        {
            if (_carDraggedOutEvent != null)
            {
                _carDraggedOutEvent(_vehicleSelectorUI.SelectedVehicleData.VehicleProfile, CarDragControlStyle.Touch);
            }
        }

        private void OnPermissionsChanged()
        {
            RefreshState();
        }

        /// <summary>
        /// A change to the shop's vehicles stops the pending coroutine before the state is
        /// recomputed.
        /// </summary>
        private void OnShopVehiclesChanged()
        {
            RefreshStoredVehicles();
            RefreshState();
        }

        private void OnProgressionFlagsChanged(ProgressionFlags newFlags)
        {
            RefreshState();
        }

        /// <summary>
        /// Only additions trigger a refresh; any other change is ignored.
        /// </summary>
        private void OnPlayerVehiclesChanged(GTSVehicleProfile profile, VehicleChange change)
        {
            if (change == VehicleChange.Add)
            {
                RefreshStoredVehicles();
                RefreshState();
            }
        }

        private void OnTranslatorStateChange(TouchTranslator.TranslatorState oldState, TouchTranslator.TranslatorState newState)
        {
        }

        private bool IsLastContextIgnoreDialog(System.Type contextType)
        {
            return false;
        }

        /// <summary>
        /// Defers entirely to the base menu's choice.
        /// </summary>
        public override GameObject GetFirstSelectable()
        {
            return base.GetFirstSelectable();
        }
    }
}
