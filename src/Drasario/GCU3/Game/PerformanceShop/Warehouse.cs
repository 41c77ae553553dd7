using System;
using UnityEngine;
using Drasario.Game.Actor;
using Drasario.GCU3.Game.Actor;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Warehouse is a MonoBehaviour that interface the WarehouseMenu (par of the UI) with the PerformanceShopGameMode.
    /// </summary>
    public class Warehouse : MonoBehaviour
    {
        /// <summary>
        /// Max number of vehicles the player can give outside the warehouse at once
        /// </summary>
        private int _maxCarsOutsideWarehouse = 4;

        [SerializeField] private Drasario.UI.UIWarehouseMenu _warehouseMenu;
        [SerializeField] private UIWarehouseDiscardMenu _warehouseDiscardMenu;
        [SerializeField] private PerformanceShopGameMode _perfShop;

        /// <summary>
        /// Explicit add/remove accessors forward to private delegate fields, so outside code can
        /// subscribe but only this class can raise the event.
        /// </summary>
        public event Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> VehicleWithdrawn
        {
            add => _vehicleWithdrawnEvent += value;
            remove => _vehicleWithdrawnEvent -= value;
        }

        public event Action<Drasario.Racing.Actor.VehicleActor.VehicleActor, bool> VehicleDeposited
        {
            add => _vehicleDepositedEvent += value;
            remove => _vehicleDepositedEvent -= value;
        }

        private Action<Drasario.Racing.Actor.VehicleActor.VehicleActor> _vehicleWithdrawnEvent;
        private Action<Drasario.Racing.Actor.VehicleActor.VehicleActor, bool> _vehicleDepositedEvent;

        public PerformanceShopGameMode PerfShop
        {
            get => _perfShop;
            set => _perfShop = value;
        }

        public Drasario.UI.UIWarehouseMenu WarehouseMenu
        {
            get => _warehouseMenu;
            set => _warehouseMenu = value;
        }

        public UIWarehouseDiscardMenu WarehouseDiscardMenu
        {
            get => _warehouseDiscardMenu;
            set => _warehouseDiscardMenu = value;
        }


        /// <summary>
        /// Subscribe to the shop started event of the PerformanceShopGameMode and to the game mode stopped event.
        /// </summary>
        public void Awake()
        {
            // Subscriptions happen only when a GameModeManager exists; OnDestroy checks the same
            // flag so the unsubscribe mirrors the subscribe.
            if (GameModeManager.HasInstance)
            {
                _perfShop.ShopStarted += OnShopStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            }
        }

        /// <summary>
        /// Unsubscribe from the PerformanceShopGameMode and game mode events, and release the references.
        /// </summary>
        public void OnDestroy()
        {
            if (GameModeManager.HasInstance)
            {
                _perfShop.ShopStarted -= OnShopStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            // References are cleared only after unsubscribing, because unsubscribing still needs
            // _perfShop.
            _warehouseMenu = null;
            _warehouseDiscardMenu = null;
            _perfShop = null;
        }

        /// <summary>
        /// Gets if the discard zone is in the Discardable state
        /// </summary>
        /// <returns>True if it is the case, false otherwise</returns>
        public bool IsHoveringDiscardZone()
        {
            // True only in the Discardable state; every other discard-menu state returns false.
            return WarehouseDiscardMenu.CurrentState == UIWarehouseDiscardMenu.State.Discardable;
        }

        /// <summary>
        /// Gets the number of vehicle currently stored
        /// </summary>
        /// <returns>Returns the number of vehicles</returns>
        public int GetStoredVehiclesCount()
        {
            // Returns 0 when the menu or its vehicle selector is missing, so callers get a count
            // without their own null checks.
            return ((WarehouseMenu != null) && (WarehouseMenu.VehicleSelectorUI != null)) ? WarehouseMenu.VehicleSelectorUI.VehicleCount : 0;
        }

        /// <summary>
        /// Deposit a vehicle to the warehouse i.e. removes it from the playground.
        /// </summary>
        /// <param name="vehicle">The vehicle to deposit in the warehouse</param>
        /// <param name="wasSwapped">True if the deposition happened with the vehicleswap UI mechanism, false otherwise</param>
        public void DepositVehicle(Drasario.Racing.Actor.VehicleActor.VehicleActor vehicle, bool wasSwapped = false)
        {
            // A null vehicle is logged and ignored: no deposit event fires and nothing is
            // destroyed.
            if (vehicle == null)
            {
                Logger.LogError(GetType().Name , $"DepositVehicle is being called with wrong parameters : vehicle = {vehicle}, wasSwapped = {wasSwapped}");
                return;
            }

            // Displays the animation of the vehicle entering the warehouse
            _vehicleDepositedEvent?.Invoke(vehicle, wasSwapped);

            // Destroys the GameObject of the vehicle
            Destroy(vehicle.gameObject);
        }

        /// <summary>
        /// Destroys a dragged vehicle whose withdrawal has been cancelled.
        /// </summary>
        /// <param name="draggedVehicle">The dragged vehicle that have been cancelled</param>
        public void WithdrawCanceled(IActor draggedVehicle)
        {
            // The comparison goes through Component so Unity's equality applies, which also treats
            // an already destroyed object as null.
            if ((Component)draggedVehicle == null)
            {
                Logger.LogError(GetType().Name , $"WithdrawCanceled is being called with wrong parameters : draggedVehicle = {draggedVehicle}");
                return;
            }

            // Make the vehicle invisible then Destroys the GameObject of the vehicle
            ((Component)draggedVehicle).gameObject.SetActive(false);
            // Destroy only takes effect at the end of the frame; the SetActive(false) above hides
            // the vehicle at once.
            Destroy(((Component)draggedVehicle).gameObject);
        }

        /// <summary>
        /// Swaps vehicles i.e deposits the warehouseVehicle and withdraws the actual vehicle
        /// </summary>
        /// <param name="warehouseVehicle">The vehicle already in the warehouse we want to swap with</param>
        /// <param name="actualVehicle">The actual vehicle</param>
        public void SwapVehicles(Drasario.Racing.Actor.VehicleActor.VehicleActor warehouseVehicle,
            Drasario.Racing.Actor.VehicleActor.VehicleActor actualVehicle)
        {
            if (warehouseVehicle == null || actualVehicle == null)
            {
                Logger.LogError(GetType().Name ,
                    $"SwapVehicles is being called with wrong parameters : warehouseVehicle = {warehouseVehicle}, actualVehicle = {actualVehicle}");
                return;
            }

            // Both vehicles must carry a dock module, but only the dock of the vehicle being put
            // away is used.
            bool hasDock = warehouseVehicle.TryGetFirstModule<BuildingCarDockActorModule>(out _);
            bool hasActualDock = actualVehicle.TryGetFirstModule<BuildingCarDockActorModule>(out var previousDockActorModule);
            if (!hasDock || !hasActualDock)
            {
                Logger.LogError(GetType().Name, $"Could not find a {typeof(BuildingCarDockActorModule)}");
                return;
            }
            
            // The dock is read before the deposit, because the deposit destroys the vehicle that
            // owns this module.
            BuildingCarDock bcd = previousDockActorModule.CurrentDock;

            // The dock is emptied before the deposit and the withdrawal, so the slot is free when
            // the warehouse vehicle is docked onto it.
            bcd.DockedActor = null;
            DepositVehicle(actualVehicle, true);
            WithdrawVehicle(warehouseVehicle, bcd);
        }

        /// <summary>
        /// Withdraw the vehicle to the playground i.e. docks it onto the target building
        /// </summary>
        /// <param name="warehouseVehicle">The vehicle we want to withdraw from the warehouse</param>
        /// <param name="targetBuilding">The building the player has put the vehicle onto</param>
        /// <returns>True if the vehicle has been withdrawn, false otherwise</returns>
        public bool WithdrawVehicle(Drasario.Racing.Actor.VehicleActor.VehicleActor warehouseVehicle, BuildingCarDock targetBuilding)
        {
            if ((warehouseVehicle == null) || (targetBuilding == null))
            {
                Logger.LogError(GetType().Name , $"WithdrawVehicle is being called with wrong parameters : warehouseVehicle = {warehouseVehicle}, targetBuilding = {targetBuilding}");
                return false;
            }

            // Checks if there is not already too many cars out of the warehouse
            if (_perfShop.CurrentVehicles.Count >= _maxCarsOutsideWarehouse)
            {
                // At the limit the vehicle is destroyed, no withdrawn event fires and false is
                // returned. For example, with 4 vehicles already out, a fifth is refused.
                Destroy(warehouseVehicle.gameObject);
                // Don't play the animation of drag cancel if there is too many car out of the car park
                return false;
            }

            // Docks the vehicle onto the target building
            targetBuilding.DockedActor = warehouseVehicle;

            // Raised only after docking, so listeners see the vehicle already on its dock.
            _vehicleWithdrawnEvent?.Invoke(warehouseVehicle);

            return true;
        }

        /// <summary>
        /// The shop started! Subscribes to the sequence changes of the PerformanceShopGameMode.
        /// </summary>
        private void OnShopStarted()
        {
            // Unsubscribed again in OnGameModeStopped when the performance shop mode stops.
            _perfShop.SequenceChanged += OnSequenceChanged;
        }

        /// <summary>
        /// Gracefully handles a stopping gameMode
        /// </summary>
        /// <param name="stoppedMode">The stopping gameMode</param>
        private void OnGameModeStopped(IGameMode stoppedMode)
        {
            // For any other mode, only an error is logged and nothing is unsubscribed.
            if (stoppedMode is PerformanceShopGameMode)
            {
                _perfShop.SequenceChanged -= OnSequenceChanged;
            }
            else
            {
                Logger.LogError(GetType().Name , "A monobehaviour of that type cannot be in a level with another mode than PerformanceShop !");
                return;
            }
        }

        /// <summary>
        /// Called when the sequence of the PerformanceShopGameMode changes.
        /// </summary>
        private void OnSequenceChanged(ISequence sequence, Sequencer.SequenceEventType eventType)
        { 
        }


        /// <summary>
        /// This asks the shop to open the drag car UI
        /// </summary>
        /// <param name="controlStyle">Control style : Touch or Stick</param>
        private void OnWarehouseVehicleDraggedOut(CarDragControlStyle controlStyle)
        {
            // The menu is closed before the drag sequence is set up.
            WarehouseMenu.ForceClose();

            Vector2 vehiclePosition;

            switch (controlStyle)
            {
                case CarDragControlStyle.Touch:
                    // Touch dragging starts from the first touch, index 0.
                    vehiclePosition = TouchDeviceInputManager.GetTouchPosition(0);
                    break;
                case CarDragControlStyle.Stick:
                    // Stick dragging starts from the centre of the screen; for example, 1920x1080
                    // gives (960, 540).
                    vehiclePosition = new Vector2(Screen.width, Screen.height) * 0.5f;
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.SELECT);
                    break;
                default:
                    // Any style other than Touch or Stick throws.
                    throw new ArgumentOutOfRangeException(nameof(controlStyle));
            }

            _perfShop.Grid.ScreenPointToWorldPositionAboveGrid(vehiclePosition, 1);

            Drasario.Racing.Actor.VehicleActor.VehicleActor draggedVehicle = null;

            CarDragSequence sequence = _perfShop.GetSequence<CarDragSequence>();

            // Some sequences might need this updates to be done before calling its Start method
            while (PerfShop.Sequencer.PeekSequence != _perfShop.GetSequence<FreeRoamSequence>())
            {
                // Sequences are popped until FreeRoamSequence is on top, so the drag sequence is
                // pushed directly above it.
                PerfShop.Sequencer.PopSequence();
            }

            // The sequence is initialised before it is pushed, because the push can start it.
            sequence.InitBeforeStart(draggedVehicle, controlStyle, vehiclePosition, true);

            _perfShop.Sequencer.PushSequence(sequence);
        }
    }
}
