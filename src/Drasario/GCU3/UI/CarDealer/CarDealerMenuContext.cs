/*
 * Input context for the car dealer's free-roam view. It sends stick, zoom and pointer-drag input
 * to the current free-roam camera, and it turns submit or click into selection of whatever the
 * cursor aims at. OnContextPushed subscribes to the cursor's selection updates and to camera
 * switches, which rebind to the new camera's cursor; OnRemove undoes both. The hovered target is
 * kept in _nearestObject, which drives hover sounds and button hover states. Selecting a station,
 * or starting a room change, turns submit and alternative menu 2 off until OnMenuShown or
 * OnRoomChanged turns them back on.
 */
using System.Threading.Tasks;
using Drasario.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Drasario.Core.UI;
using Drasario.GCU3.Game;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Inputs;
using Drasario.GCU3.Game.CarDealer;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using static Drasario.Game.GameTags;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
    {
        #region Members
        private ICursor _cursor = null;
        private CameraHandlerModule _cameraHandlerModule = null;
        /// <summary>
        /// Last selectable under the cursor. It can be a station with no actor, which
        /// TrySelectNearestObject then ignores.
        /// </summary>
        private ICursorNavigatorSelectable _nearestObject = null;
        #endregion Members

        #region Properties
        /// <summary>
        /// Reports false, where the station interaction context reports true.
        /// </summary>
        public bool IsMouseDisplayed => false;
        #endregion Properties

        #region Constructors
        public CarDealerMenuContext(CarDealerMenu handler, MenuContext ownerContext = null)
            : base(handler, ownerContext, ActionFlags.UseSubmit | ActionFlags.UseMenu | ActionFlags.UseBack | ActionFlags.UseAlternativeMenu2)
        {
            // BACK
            base.IsUsingBack = true;

            // CURSOR NAVIGATION
            base.IsUsingCursorNavigation = true;

            // MOVE
            base.IsUsingPrimaryMove = true;
            base.IsUsingSecondaryMove = true;

            // SUBMIT
            base.IsUsingSubmit = true;

            // MENU
            base.IsUsingMenu = true;

            // ALTERNATIVE MENU 2
            base.IsUsingAlternativeMenu2 = true;

            // ZOOM
            base.IsUsingZoomAxis = true;

            // POINTER
            base.IsUsingPointerClick = true;
            base.IsUsingPointerDrag = true;
        }
        #endregion Constructors

        #region Methods
        public override void OnRemove()
        {
            // Unsubscribing before clearing stops the cursor from calling back into a removed
            // context.
            if (_cursor != null)
            {
                _cursor.MustUpdateSelection -= OnCursorSelectionUpdated;
                _cursor = null;
            }

            if (_cameraHandlerModule != null)
            {
                // The prefab instance may already be gone at teardown, so it is checked separately
                // from the module.
                if (_cameraHandlerModule.PrefabInstance != null)
                {
                    _cameraHandlerModule.PrefabInstance.CameraSwitched -= OnCameraSwitched;
                }

                _cameraHandlerModule = null;
            }

            _nearestObject = null;
            base.OnRemove();
        }

        public override void OnContextPushed()
        {
            base.OnContextPushed();

            // A missing selection module is only logged. The camera lookup below still runs, and
            // OnCameraSwitched can set _cursor later.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out CursorSelectionModule<CarDealerStation> cursorSelectionModule) == false)
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, $"Failed to retrieve CursorNavigatorModule");
            }
            else
            {
                _cursor = cursorSelectionModule.Cursor;
                _cursor.MustUpdateSelection += OnCursorSelectionUpdated;
            }

            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _cameraHandlerModule) == false)
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Failed to retrieve CarDealerCameraHandlerModule");
                // A failed lookup leaves _cameraHandlerModule null, which makes the move, rotate,
                // zoom and drag handlers do nothing.
                return;
            }
            _cameraHandlerModule.PrefabInstance.CameraSwitched += OnCameraSwitched;
        }

        private bool TrySelectNearestObject()
        {
            if (_nearestObject != null)
            {
                // A station counts only when it holds an actor; other stations fall through to
                // return false.
                if (_nearestObject is CarDealerStation carDealerStation && carDealerStation.CurrentActor != null)
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
                    carDealerStation.Select();
                    // Removing before adding keeps a single subscription if the same station is
                    // selected again before its menu shows.
                    carDealerStation.OnMenuShown -= OnMenuShown;
                    carDealerStation.OnMenuShown += OnMenuShown;
                    // Submit and alternative menu 2 stay off until OnMenuShown fires, so further
                    // presses can neither reselect nor change rooms in the meantime.
                    IsUsingSubmit = false;
                    IsUsingAlternativeMenu2 = false;

                    return true;
                }
                else if (_nearestObject is CursorNavigatorButtonAR cursorNavigatorButtonAR)
                {
                    UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.ActionValid);
                    cursorNavigatorButtonAR.Click();
                    return true;
                }
            }

            return false;
        }

        protected override void _OnSubmit(BaseEventData eventData)
        {
            base._OnSubmit(eventData);

            if (TrySelectNearestObject())
            {
                // The event is marked used only when something was selected; otherwise it stays
                // unused.
                eventData.Use();
            }
        }

        protected override void _OnMenu(BaseEventData eventData)
        {
            bool state = true;
            // Opens the options menu without calling base._OnMenu.
            OptionsMenuHelper.TryDisplayOptionsMenu(in state);
        }

        protected override void _OnCancel(BaseEventData eventData)
        {
            // Mouse.current is null when no mouse is present, hence the null-conditional access.
            ButtonControl rightButtonControl = Mouse.current?.rightButton;
            // A right-button press or release in this frame is ignored, so a right-button drag,
            // which _OnDrag uses for rotation, does not open the options menu.
            if (rightButtonControl != null &&
                (rightButtonControl.wasPressedThisFrame || rightButtonControl.wasReleasedThisFrame))
            {
                return;
            }

            // With a gamepad as the main device, cancel does nothing here; any other device opens
            // the options menu.
            if (InputManager.Instance.MainDevice is Gamepad == false)
            {
                bool state = true;
                OptionsMenuHelper.TryDisplayOptionsMenu(in state);
            }
        }

        protected override void _OnPrimaryMove(AxisEventData eventData)
        {
            base._OnPrimaryMove(eventData);

            // Movement goes to the free-roam camera of the handler's prefab, and is skipped when
            // the module lookup failed.
            if (_cameraHandlerModule != null) _cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.Move(eventData.moveVector);
        }

        protected override void _OnSecondaryMove(AxisEventData eventData)
        {
            base._OnSecondaryMove(eventData);

            if (_cameraHandlerModule != null) _cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.Rotate(eventData.moveVector);
        }

        protected override void _OnAlternativeMenu2(BaseEventData eventData)
        {
            base._OnAlternativeMenu2(eventData);

            // The module is looked up on each press rather than cached.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out CarDealerQuickNavModule carDealerQuickNavModule) == false)
            {
                IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, $"Couldn't retrieve {nameof(CarDealerQuickNavModule)}");
                return;
            }

            // Inputs are disabled and the hover target is cleared before the room change, so
            // nothing stale can be selected while moving.
            IsUsingAlternativeMenu2 = false;
            IsUsingSubmit = false;
            _nearestObject = null;
            // With no continuation options beyond ExecuteSynchronously, OnRoomChanged runs whether
            // the task completes, faults or is cancelled. It runs on the thread that completes the
            // task.
            _ = carDealerQuickNavModule.GoToNextRoom().ContinueWith(_ =>
            {
                OnRoomChanged();
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        protected override void _OnZoom(AxisEventData eventData)
        {
            base._OnZoom(eventData);

            // Only the vertical component of the zoom axis is used, as an altitude change.
            if (_cameraHandlerModule != null) _cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.UpdateAltitude(eventData.moveVector.y);
        }

        protected override void _OnPointerClick(PointerEventData eventData)
        {
            // Unlike _OnSubmit, this does not call the base handler before trying the selection.
            if (TrySelectNearestObject())
            {
                eventData.Use();
            }
        }

        protected override void _OnDrag(PointerEventData eventData)
        {
            base._OnDrag(eventData);

            if (_cameraHandlerModule == null) return;

            // Deltas are negated, so dragging right by (10, 0) passes (-10, 0). The left button
            // pans and the right button rotates.
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                _cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.PointerMove(-eventData.delta);
            }

            if (eventData.button == PointerEventData.InputButton.Right)
            {
                _cameraHandlerModule.PrefabInstance.CurrentFreeRoamCamera.PointerRotate(-eventData.delta);
            }
        }

        private void OnCursorSelectionUpdated()
        {
            // Selection updates are ignored while the handler is not a CarDealerMenu.
            if (Handler is not CarDealerMenu)
            {
                return;
            }

            ICursorNavigatorSelectable newObject = CursorNavigatorHelper.GetComponentAimedAt<ICursorNavigatorSelectable>(_cursor);
            // For the same target as before, no sound plays and no hover state changes.
            if (_nearestObject == newObject)
            {
                return;
            }

            // The previous button receives HoverExit before the new target is handled, including
            // when the cursor now aims at nothing.
            if (_nearestObject is CursorNavigatorButtonAR previousButton)
            {
                previousButton.HoverExit();
            }

            if (newObject == null)
            {
                _nearestObject = null;
                return;
            }

            // A station with no actor gets no hover sound but is still stored below.
            if (newObject is CarDealerStation carDealerStation && carDealerStation.CurrentActor != null)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Hover);
            }
            else if (newObject is CursorNavigatorButtonAR cursorNavigatorButtonAR)
            {
                UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Hover);
                cursorNavigatorButtonAR.HoverEnter();
            }

            _nearestObject = newObject;
        }

        /// <summary>
        /// The new camera's cursor replaces the old one, so selection follows whichever camera is
        /// active.
        /// </summary>
        private void OnCameraSwitched(ClubCamera newCamera)
        {
            // Remove reference to old cursor camera
            if (_cursor != null)
            {
                _cursor.MustUpdateSelection -= OnCursorSelectionUpdated;
                _cursor = null;
            }

            // Set reference to new cursor camera
            _cursor = newCamera.Cursor;
            _cursor.MustUpdateSelection += OnCursorSelectionUpdated;
        }

        private void OnRoomChanged()
        {
            IsUsingAlternativeMenu2 = true;
            IsUsingSubmit = true;
            // _nearestObject was cleared when the move started, so this re-evaluates the target
            // even if the cursor aims at the same object as before.
            OnCursorSelectionUpdated();

            // A FixedCursor is also asked to refresh its own selection; other cursor types skip
            // this step.
            FixedCursor fixedCursor = _cursor as FixedCursor;
            if (fixedCursor != null)
            {
                fixedCursor.UpdateSelection();
            }
        }

        private void OnMenuShown(CarDealerStation carDealerStation)
        {
            // Unsubscribes itself so it fires once per selection, then re-enables the inputs that
            // TrySelectNearestObject turned off.
            carDealerStation.OnMenuShown -= OnMenuShown;
            IsUsingSubmit = true;
            IsUsingAlternativeMenu2 = true;
        }
        #endregion Methods
    }
}
