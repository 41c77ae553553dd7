/*
 * A menu context that turns player input in the performance shop's free-roam view into camera
 * motion, building selection and vehicle actions. When the context is pushed, it subscribes to the
 * free-roam camera cursor's selection-update event, and each update resolves the aimed building,
 * plays a hover sound, sets toolbox flags on the FreeRoamMenu handler and refreshes its UI. Submit
 * or a left click force-selects that building, holding submit starts a car drag sequence, and
 * holding alternative menu 2 hides and detaches the docked vehicle and then saves three modules.
 * The detached vehicle is kept in a buffer and destroyed only once the cursor moves to another
 * building, and OnRemove unsubscribes and clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using static Drasario.Game.GameTags;
using Drasario.Game.Save;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.UI.PerformanceShop
{
    public sealed class FreeRoamMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        /// <summary>
        /// Building currently under the cursor. Only OnCursorUpdateSelection sets it, and the
        /// submit, click and hold handlers read it, so they act on whatever was last hovered.
        /// </summary>
        IBuilding _selectedBuilding;
        /// <summary>
        /// Cursor of the free-roam camera, captured in OnContextPushed so that OnRemove
        /// unsubscribes from the same instance.
        /// </summary>
        ICursor _cursorNavigator;
        /// <summary>
        /// Dock and the vehicle removed from it by the alternative-menu-2 hold. The vehicle stays
        /// inactive but alive until the hovered building changes away from that dock.
        /// </summary>
        Tuple<BuildingCarDock, VehicleActor> _vehicleToDestroyBuffer;

        /// <summary>
        /// Always false, so this context reports that it does not display the virtual mouse.
        /// </summary>
        public bool IsMouseDisplayed => false;

        /// <summary>
        /// The base receives the UseBack and UseMenu flags. The body then opts in to each input
        /// channel the free-roam view handles, including hold-ready variants and pointer click and
        /// drag, and enables the UI only while focused.
        /// </summary>
        public FreeRoamMenuContext(FreeRoamMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext,
                MenuContext.ActionFlags.UseBack |
                MenuContext.ActionFlags.UseMenu)
        {
            IsUsingSecondaryMove = true;
            IsUsingZoomAxis = true;
            IsUsingTab = true;
            IsUsingBack = true;
            IsUsingMenu = true;
            IsUsingTouchNavigation = false;
            IsUsingSwipeNavigation = false;
            IsUsingCursorNavigation = true;
            IsUsingPrimaryMove = true;
            IsUsingSubmit = true;
            EnableUIOnlyWhenFocused = true;
            IsUsingAlternativeMenu2 = true; // EnterEdition
            IsUsingPage = true;
            IsUsingAlternativeMenu2HoldReady = true; // Rotate Camera with Space
            IsUsingSubmitHoldReady = true; // Drag Vehicle
            IsUsingLeftStickPress = true; // WS Overview
            IsUsingPointerClick = true;
            IsUsingPointerDrag = true;
        }
        
        /// <summary>
        /// The menu action opens the options menu, passing true by readonly reference.
        /// </summary>
        protected override void _OnMenu(BaseEventData eventData)
        {
            var settings = true;
            OptionsMenuHelper.TryDisplayOptionsMenu(in settings);
        }

        /// <summary>
        /// Cancel also opens the options menu, but not when the right mouse button was pressed or
        /// released this frame, so right-button input, which _OnDrag uses for rotation, does not
        /// open it.
        /// </summary>
        protected override void _OnCancel(BaseEventData eventData)
        {
            var mouseRightButton = Mouse.current?.rightButton;
            
            if (mouseRightButton != null)
            {
                if (mouseRightButton.wasPressedThisFrame || mouseRightButton.wasReleasedThisFrame)
                {
                    return;
                }
            }

            // With the right button idle, a gamepad as the main device still suppresses the
            // options menu here, so only other devices reach it.
            var device = InputManager.Instance.MainDevice;

            if (device is Gamepad)
            {
                return;
            }
            
            var settings = true;
            OptionsMenuHelper.TryDisplayOptionsMenu(in settings);
        }

        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);
            UpdateCameraFreeRoamMove(eventData.moveVector);
        }

        private void UpdateCameraFreeRoamMove(Vector2 moveVector)
        {
            // The camera may be null, in which case move input is ignored.
            var camera = PerformanceShopGameMode.Current.CameraFreeRoam;

            if (camera != null)
            {
                camera.Move(moveVector);
            }
        }

        public override void OnContextPushed()
        {
            base.OnContextPushed();
            var cameraFreeRoam = PerformanceShopGameMode.Current.CameraFreeRoam;
            // The cursor may be null, in which case no selection updates arrive and
            // _selectedBuilding stays null, so submit and click do nothing.
            _cursorNavigator = cameraFreeRoam.Cursor;

            if (_cursorNavigator != null)
            {
                _cursorNavigator.MustUpdateSelection += OnCursorUpdateSelection;
            }
        }

        public override void OnRemove()
        {
            // Unsubscribes before the field is cleared, so the same cursor instance is detached
            // and selection updates stop reaching this context. The buffered vehicle reference is
            // dropped without destroying the object.
            if (_cursorNavigator != null)
            {
                _cursorNavigator.MustUpdateSelection -= OnCursorUpdateSelection;
            }
            
            _cursorNavigator = null;
            _selectedBuilding = null;
            _vehicleToDestroyBuffer = null;
            base.OnRemove();
        }

        protected override void _OnSubmit(BaseEventData eventData)
        {
            base._OnSubmit(eventData);

            // Nothing happens without a hovered building, or when that building refuses selection.
            if (_selectedBuilding == null || !_selectedBuilding.CanBeSelected())
            {
                return;
            }

            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
            _selectedBuilding.ForceSelection();
        }

        /// <summary>
        /// Runs when the cursor asks for the selection to be re-evaluated. It returns early when
        /// the aimed building is unchanged, so sounds, flags, the UI refresh and buffer cleanup run
        /// only on a change.
        /// </summary>
        private void OnCursorUpdateSelection()
        {
            var selectedBuilding = CursorNavigatorHelper.GetCursorAimedBuilding(_cursorNavigator);
            var handler = Handler as FreeRoamMenu;
            var selectionFlags = CursorSelectionFlags.None;
            
            if (selectedBuilding == _selectedBuilding) return;

            _selectedBuilding = selectedBuilding;

            // The hover sound plays only when the menu is enabled and the building accepts
            // selection.
            if (_selectedBuilding != null && handler.Enabled && _selectedBuilding.CanBeSelected())
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Hover);
            }
            
            // The None flags go out with a null refresh. Returning here skips the buffer cleanup,
            // so a detached vehicle survives until a non-null building other than its dock is
            // hovered.
            if (_selectedBuilding == null)
            {
                // The event must be triggered even if there is no building selected, so we can display the right mode in the toolbox
                handler.SetCursorSelectionFlags(selectionFlags);
                handler.RefreshUI(null);
                return;
            }
            else
            {
                // A dock holding a vehicle yields only the Vehicle flag, which takes precedence
                // over disassembly. Otherwise a building that can be disassembled gets Building
                // and CanBeDisassembled, and anything else keeps None. Example: an empty dock that
                // can be disassembled gets Building|CanBeDisassembled.
                if (_selectedBuilding is BuildingCarDock dock && dock.DockedActor != null)
                {
                    selectionFlags |= CursorSelectionFlags.Vehicle;
                }
                else if (_selectedBuilding.CanBeDisassembled())
                {
                    selectionFlags |= CursorSelectionFlags.Building;
                    selectionFlags |= CursorSelectionFlags.CanBeDisassembled;
                }
                
                handler.SetCursorSelectionFlags(selectionFlags);
                handler.RefreshUI(_selectedBuilding.BuildingSaveData);
            }

            // When changing the hovered building AND the vehicle from the last one has to be destroyed (Workshop delete action without save), destroy it
            if (_vehicleToDestroyBuffer != null && _selectedBuilding != _vehicleToDestroyBuffer.Item1)
            {
                // Reached only when the hover changed to a building other than the buffered dock.
                // A null vehicle reference skips destruction, while DestroyImmediate removes the
                // game object at once.
                if (_vehicleToDestroyBuffer.Item2 != null)
                {
                    UnityEngine.Object.DestroyImmediate(_vehicleToDestroyBuffer.Item2.gameObject);
                }
                
                // Clearing the buffer means each detached vehicle is destroyed at most once.
                _vehicleToDestroyBuffer = null;
            }
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);
            // Fetches the camera through the helper; a null camera skips rotation.
            var camera = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam();

            if (camera != null)
            {
                 camera.Rotate(eventData.moveVector);
            }
        }

        protected override void _OnSubmitHoldReady(HoldEventData eventData)
        {
            // A drag starts only for a hovered dock holding a vehicle that the dock allows to be
            // grabbed.
            var dock = _selectedBuilding as BuildingCarDock;

            if (dock == null || dock.DockedActor == null)
            {
                return;
            }
            
            var vehicleActor = dock.DockedActor;

            if (dock.CanVehicleBeGrabbed())
            {
                // The drag sequence is initialised with the vehicle, the stick control style,
                // Vector2.zero and true before it is pushed. The free-roam UI is then disabled.
                var sequence = PerformanceShopGameMode.Current.GetSequence<CarDragSequence>();
                sequence.InitBeforeStart(vehicleActor, CarDragControlStyle.Stick, Vector2.zero, true);
                PerformanceShopGameMode.Current.Sequencer.PushSequence(sequence);
                (Handler as FreeRoamMenu).EnableUI(false);
            }
        }

        /// <summary>
        /// On a dock with a vehicle, this deactivates the vehicle and clears the dock, buffering
        /// both so OnCursorUpdateSelection can destroy the vehicle later. The run flag keeps the
        /// saves from happening for any other building.
        /// </summary>
        protected async override void _OnAlternativeMenu2HoldReady(HoldEventData eventData)
        {
            if (_selectedBuilding != null)
            {
                var run = false;
                var dock = _selectedBuilding as BuildingCarDock;

                if (dock != null && dock.DockedActor != null)
                {
                    var dockedVehicle = dock.DockedActor;
                    _vehicleToDestroyBuffer = new Tuple<BuildingCarDock, VehicleActor>(dock, dockedVehicle);
                    dockedVehicle.gameObject.SetActive(false);
                    dock.DockedActor = null;
                    run = true;
                }

                if (run)
                {
                    // The three module saves start together and are awaited as a group; their bool
                    // results are not inspected.
                    var saveTasks = new List<Task<bool>>();
                    
                    saveTasks.Add(GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().TrySave());
                    saveTasks.Add(GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().TrySave());
                    saveTasks.Add(GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().TrySave());

                    await Task.WhenAll(saveTasks);
                }
            }
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            // Edition mode needs both a FreeRoamMenu handler and the CanEnterEdition permission.
            if (Handler is FreeRoamMenu)
            {
                var handler = Handler as FreeRoamMenu;

                if (PerformanceShopGameMode.Current.HasPermissions(PermissionFlags.CanEnterEdition))
                {
                    handler.EnterEditionMode();
                }
            }
        }

        protected override void _OnTabNext(BaseEventData eventData)
        {
            base._OnTabNext(eventData);

            // Cycles buildings through the quick-nav module when the current game mode has one;
            // otherwise nothing happens.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopQuickNavModule>(out var quickNavModule))
            {
                quickNavModule.NavToNextBuilding();
            }
        }

        protected override void _OnTabPrevious(BaseEventData eventData)
        {
            base._OnTabPrevious(eventData);

            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopQuickNavModule>(out var quickNavModule))
            {
                   quickNavModule.NavToPreviousBuilding();
            }
        }

        protected override void _OnZoom(AxisEventData eventData)
        {
            base._OnZoom(eventData);
            var camera = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam();

            if (camera != null)
            {
                // Only the vertical zoom axis is used, to change the camera altitude.
                camera.UpdateAltitude(eventData.moveVector.y);
            }
        }

        protected override void _OnLeftStickPress(BaseEventData eventData)
        {
            base._OnLeftStickPress(eventData);
            
            // Opens the workshops overview with the current buildings. A missing container module
            // or building list logs an error and aborts.
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopMenuContainerModule>(out var menuContainerModule))
            {
                IDrasarioLogger.LogError<Module>($"{GetType().Name}", $"Couldn't retrieve {nameof(PerformanceShopMenuContainerModule)}");
                return;
            }
            
            var buildings = PerformanceShopGameMode.Current?.CurrentBuildings;
            
            if (buildings == null)
            {
                IDrasarioLogger.LogError<Module>($"{GetType().Name}", $@"Couldn't retrieve {nameof(PerformanceShopGameMode)}.{nameof(PerformanceShopGameMode.Current)}.{nameof(PerformanceShopGameMode.Current.CurrentBuildings)}");
                return;
            }
            
            menuContainerModule.PrefabInstance.WorkshopsOverviewMenu.Show(buildings);
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            // Mirrors submit: a left click force-selects the hovered building with the same checks
            // and sound.
            base._OnPointerClick(eventData);

            // Only left click can trigger submits, right click enables play time controls or other interactions
            if (eventData.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            
            if (_selectedBuilding == null || !_selectedBuilding.CanBeSelected())
            {
                return;
            }

            UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
            _selectedBuilding.ForceSelection();

        }

        protected override void _OnDrag(PointerEventData eventData)
        {
            base._OnDrag(eventData);
            
            // A left drag pans and a right drag rotates, both with the negated pointer delta, and
            // other buttons do nothing. Example: a delta of (5, 0) is passed as (-5, 0).
            var camera = PerformanceShopGameMode.Current.CameraFreeRoam;

            if (camera == null)
            {
                return;
            }

            // PointerMove is done here instead of cameras to be sure to catch all input drag
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                camera.PointerMove(-eventData.delta);
            }

            // PointerRotate is done here instead of cameras to be sure to catch all input drag
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                camera.PointerRotate(-eventData.delta);
            }
        }
    }
}
