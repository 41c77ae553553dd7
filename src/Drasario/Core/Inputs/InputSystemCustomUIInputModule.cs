/*
 * Extends the pointer input module so UI selection survives mixed mouse, touch and device play,
 * and routes extra input actions to the selected object or, when nothing is selected, to the
 * active menu context. Each Process runs the base module, tracks the object under the mouse, then
 * runs a navigation chain and, if nothing consumed it, an action chain; in each chain, a step
 * whose handler uses its event data ends the chain. Update repairs a lost or non-interactable
 * selection from history, the context or the scene. UpdateModule drops the selection on mouse
 * movement, and the next device action brings it back.
 */
using Drasario.Common;
using Drasario.Core.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using static UnityEngine.EventSystems.ExecuteEvents;
using EnhancedTouch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace Drasario.Core.Inputs
{
    public sealed class InputSystemCustomUIInputModule : DrasarioPointerInputModule
    {
        /// <summary>
        /// Selectables the EventSystem switched to, oldest first, appended by Update when it
        /// notices a change; RefreshSelectedObject searches it in that order, and the list is
        /// cleared after each refresh and on context change. Selections made through
        /// TrySetCurrentSelectable update _current themselves, so Update sees no change and doesn't
        /// record them.
        /// </summary>
        private List<Selectable> _selectableHistory = new List<Selectable>();
        /// <summary>
        /// Objects that block the selection upkeep in Update; while it holds any entry, CanProcess
        /// is false. AddModulePreventer skips an object that is already present.
        /// </summary>
        private Preventer<object> _inputPreventers = new Preventer<object>();

        /// <summary>
        /// Mouse positions of the previous and current UpdateModule poll; their difference drives
        /// both mouse-move deselection and the movement test in ShouldActivateModule.
        /// </summary>
        private Vector2 _lastMousePosition;
        private Vector2 _mousePosition;
        /// <summary>
        /// Selection as last adopted or set by this module, compared with the EventSystem's
        /// selection each Update to catch changes made elsewhere.
        /// </summary>
        private GameObject _current;
        private Selectable _currentSelectable;
        /// <summary>
        /// Components looked up on the current selection whenever it changes. A
        /// SelectableDisallowPreventer stops mouse movement from dropping the selection and lets
        /// its object be selected while selection is disallowed. A SelectableMouseHidePreventer
        /// stops device use from hiding the cursor and makes mouse movement only show the cursor.
        /// </summary>
        private SelectableDisallowPreventer _selectableDisallowPreventer;
        private SelectableMouseHidePreventer _selectableMouseHidePreventer;

        [Header("Settings")]

        [Tooltip("When mouse move, deselect current Selectable and don't allow Selections until Device use")]
        [SerializeField] private bool _disallowSelectableOnMouseMove;
        [Tooltip("When Keyboard used, hide mouse")]
        [SerializeField] private bool _hideMouseWhenKeyboardUsed = false;
        [Tooltip("When Gamepad used, hide mouse")]
        [SerializeField] private bool _hideMouseWhenGamepadUsed = false;
        [Tooltip("When device used, try to select the pointed selectable first, before try a classic RefreshSelectedObject")]
        [SerializeField] private bool _allowSelectPointedSelectableFirst;
        [Tooltip("If true, Cancel event won't be send to Menu Context if they were previously used.")]
        [SerializeField] private bool _canIgnoreUsedCancelEvent;
        [Tooltip("If true, Submit event won't be send to Menu Context if they were previously used.")]
        [SerializeField] private bool _canIgnoreUsedSubmitEvent;

        [Header("Custom Input actions")]

        [SerializeField] private InputActionReference _menu;
        [SerializeField] private InputActionReference _backMenu;
        [SerializeField] private InputActionReference _debugMenu;
        [SerializeField] private InputActionReference _pause;
        [SerializeField] private InputActionReference _interact;
        [SerializeField] private InputActionReference _zoom;
        [SerializeField] private InputActionReference _alternativeMenu;
        [SerializeField] private InputActionReference _alternativeMenu2;
        [SerializeField] private InputActionReference _alternativeMenu3;
        [SerializeField] private InputActionReference _alternativeMenu4;
        [SerializeField] private InputActionReference _alternativeAxisRight;
        [SerializeField] private InputActionReference _alternativeAxisLeft;
        [SerializeField] private InputActionReference _tabMove;
        [SerializeField] private InputActionReference _pagePrevious;
        [SerializeField] private InputActionReference _pageNext;
        [SerializeField] private InputActionReference _primaryDirection;
        [SerializeField] private InputActionReference _secondaryDirection;
        [SerializeField] private InputActionReference _dPadDirection;
        [SerializeField] private InputActionReference _holdSubmit;
        [SerializeField] private InputActionReference _longHoldSubmit;
        [SerializeField] private InputActionReference _holdCancel;
        [SerializeField] private InputActionReference _holdAlternativeMenu;
        [SerializeField] private InputActionReference _holdAlternativeMenu2;
        [SerializeField] private InputActionReference _tabPrevious;
        [SerializeField] private InputActionReference _tabNext;
        [SerializeField] private InputActionReference _leftStickPress;
        [SerializeField] private InputActionReference _rightStickPress;

        /// <summary>
        /// Filled by reflection on first use and then reused; see GetSubmitCancelEventData.
        /// </summary>
        private BaseEventData _submitCancelEventData;
        /// <summary>
        /// Backing delegates for the public events below, so the custom add accessors can keep each
        /// handler subscribed once.
        /// </summary>
        private Action<GameObject, GameObject> _selectableChangedEvent;
        private Action<bool> _mouseVisibilityChangedEvent;
        private Action<MoveDirection> _moveFailedEvent;

        /// <summary>
        /// False after mouse movement dropped the selection. While it is false,
        /// TrySetCurrentSelectable only accepts objects that carry a SelectableDisallowPreventer.
        /// The next device action dispatched through NotifyDeviceUsed sets it back to true.
        /// </summary>
        private bool _allowCurrentSelectable = true;

        /// <summary>
        /// Raised with (previous, new) object when Update finds that the EventSystem moved to
        /// another Selectable. It is not raised when the selection is cleared or when the change
        /// came from TrySetCurrentSelectable.
        /// </summary>
        public event Action<GameObject, GameObject> SelectableChanged
        {
            // Removing before adding keeps a handler subscribed at most once: subscribing the same
            // method twice still leaves one entry, so a single remove fully detaches it.
            add { _selectableChangedEvent -= value; _selectableChangedEvent += value; }
            remove { _selectableChangedEvent -= value; }
        }

        /// <summary>
        /// Last object hit by the mouse raycast; Process compares against it so
        /// PointedGameObjectChanged fires only on a real change, including changes to or from null.
        /// </summary>
        private GameObject _pointedGameObject;

        /// <summary>Raised with (last, new) when the object under the mouse pointer changes.</summary>
        public event Action<GameObject, GameObject> PointedGameObjectChanged;

        /// <summary>
        /// Raised with the new value only when SetMouseCursorVisible actually flips Cursor.visible.
        /// </summary>
        public event Action<bool> MouseVisibilityChanged
        {
            // Same single-subscription pattern as SelectableChanged.
            add { _mouseVisibilityChangedEvent -= value; _mouseVisibilityChangedEvent += value; }
            remove { _mouseVisibilityChangedEvent -= value; }
        }

        /// <summary>
        /// Raised with the attempted direction when a primary move leaves the selection on the same
        /// object; see SendPrimaryMoveEventToSelectedObject.
        /// </summary>
        public event Action<MoveDirection> MoveFailedEvent
        {
            // Same single-subscription pattern as SelectableChanged.
            add { _moveFailedEvent -= value; _moveFailedEvent += value; }
            remove { _moveFailedEvent -= value; }
        }

        /// <summary>
        /// Axis magnitude below which input counts as no move, passed to GetAxisEventData. With
        /// 0.01, a stick at (0.005, 0.005) has a squared length of 0.00005, which is under 0.0001,
        /// so it yields MoveDirection.None.
        /// </summary>
        [SerializeField] private float _axisDeadZone = 0.01f;

#region MonoBehavior

        /// <summary>
        /// Drops cached objects and delegates, detaches from the input and menu managers only while
        /// they report an instance, and deletes the preventer set before the base teardown runs.
        /// </summary>
        protected override void OnDestroy()
        {
            _current = null;
            _currentSelectable = null;
            _selectableChangedEvent = null;
            _selectableDisallowPreventer = null;
            _selectableMouseHidePreventer = null;
            _holdEventData = null;
            _mouseVisibilityChangedEvent = null;
            _moveFailedEvent = null;

            if (IInputManager.HasInstance)
                IInputManager.Instance.MainDeviceChangedEvent -= OnMainDeviceChanged;

            if (MenuContextManager.HasInstance)
                MenuContextManager.Instance.ContextChange -= OnContextChange;
            // Only forgets the handle; Unity stops a component's coroutines when the component is
            // destroyed.
            _allowExitToHomeRoutine = null;
            if(_inputPreventers != null)
            {
                ((IPreventer<object>)_inputPreventers).Delete();
                _inputPreventers = null;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Subscribes to menu context changes, enables EnhancedTouch, then picks an initial
        /// selection once the base module has started.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            MenuContextManager.Instance.ContextChange += OnContextChange;

            // Enables EnhancedTouch, which IsModuleSupported and ShouldActivateModule check before
            // they look at active touches.
            EnhancedTouchSupport.Enable();
            var eventSystem = base.eventSystem;
            RefreshSelectedObject(in eventSystem);
        }

        /// <summary>
        /// Selection upkeep, skipped while any preventer is registered and while the input manager
        /// reports no main device. First it adopts a selection that the EventSystem changed on its
        /// own. Then, if the cached selection is missing, inactive or non-interactable, it picks a
        /// new one and clears the history.
        /// </summary>
        public void Update()
        {
            if (!CanProcess)
                return;

            if (IInputManager.Instance.HasMainDevice)
            {
                // A change is adopted only when the new object has a Selectable. Otherwise it is
                // logged and the cache keeps the old object, so the usability test below still
                // judges the old state. The log repeats every frame for as long as such an object
                // stays selected.
                if (_current == null || _current != base.eventSystem.currentSelectedGameObject)
                {
                    var currentSelectedGameObject = base.eventSystem.currentSelectedGameObject;
                    if (currentSelectedGameObject != null)
                    {
                        var currentSelectable = currentSelectedGameObject.GetComponent<Selectable>();
                        if (currentSelectable == null)
                        {
                            IDrasarioLogger.LogError<CoreTags>("currentSelectedGameObject " + currentSelectedGameObject.name + " is not a Selectable");
                        }
                        else
                        {
                            var previousSelectable = _current;
                            _current = currentSelectedGameObject;
                            _currentSelectable = currentSelectable;

                            // Both preventer lookups move with the selection, so their effects
                            // apply to what is selected now.
                            _selectableDisallowPreventer = _current?.GetComponent<SelectableDisallowPreventer>();
                            _selectableMouseHidePreventer = _current?.GetComponent<SelectableMouseHidePreventer>();

                            // History grows by one entry per adopted change and is only emptied by
                            // a refresh or a context change.
                            _selectableHistory.Add(_currentSelectable);

                            if (_selectableChangedEvent != null)
                                _selectableChangedEvent.Invoke(previousSelectable, currentSelectedGameObject);
                        }
                    }
                }

                // Runs on each frame the cached selection is unusable. While mouse movement keeps
                // selection disallowed, this repeats every frame, but the TrySetCurrentSelectable
                // fallback inside RefreshSelectedObject refuses ordinary targets until a device is
                // used.
                if (_currentSelectable == null || _current == null || !_current.activeInHierarchy || !_currentSelectable.interactable)
                {
                    var specificEventSytem = base.eventSystem;
                    RefreshSelectedObject(in specificEventSytem);
                    _selectableHistory.Clear();
                }
            }
        }

        /// <summary>
        /// Uses the same unusable-selection test as Update, but runs on device input. When that
        /// option is on, it first tries the object under the mouse, then falls back to the regular
        /// refresh; the history is cleared either way.
        /// </summary>
        private void RefreshSelectedObjectIfNoOne(in EventSystem specificEventSystem)
        {
            if (_currentSelectable == null || _current == null || !_current.activeInHierarchy || !_currentSelectable.interactable)
            {
                if (!TrySelectCurrentlyPointedSelectable(in specificEventSystem))
                    RefreshSelectedObject(in specificEventSystem);

                _selectableHistory.Clear();
            }
        }

        /// <summary>
        /// Offers the Selectable under the mouse, taken from the left-button raycast of pointer 0.
        /// It returns false when the option is off or the hovered object doesn't qualify. It
        /// returns true as soon as a candidate was found, whatever TrySetCurrentSelectable then
        /// does.
        /// </summary>
        private bool TrySelectCurrentlyPointedSelectable(in EventSystem specificEventSystem)
        {
            if (!_allowSelectPointedSelectableFirst)
                return false;

            var pointerEventData = GetMousePointerEventData(0);
            var hoveredObject = pointerEventData.GetButtonState(PointerEventData.InputButton.Left).EventData.ButtonData.pointerCurrentRaycast.gameObject;
            var selectable = hoveredObject?.GetComponent<Selectable>();
            // Hovered selectables with navigation mode None, or not interactable, are skipped, so
            // the caller falls back to the regular refresh.
            if (selectable != null && selectable.navigation.mode != Navigation.Mode.None && selectable.interactable)
            {
                TrySetCurrentSelectable(hoveredObject, specificEventSystem);
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Drops the selection and blocks new ordinary selections until a device is used. It
        /// refuses, returning false and changing nothing, when the current selection carries a
        /// SelectableDisallowPreventer. Otherwise it lowers the flag and returns whether an
        /// EventSystem was available to clear; the flag is lowered even when none was.
        /// </summary>
        public bool TryDisallowCurrentSelectable(EventSystem eventSystem = null)
        {
            if (_selectableDisallowPreventer != null)
                return false;

            _allowCurrentSelectable = false;
            return SetCurrentSelectableToNull(eventSystem);
        }

        /// <summary>
        /// Called by the senders just before they act on a device action. It restores selection if
        /// mouse movement had disallowed it, then may hide the cursor.
        /// </summary>
        private void NotifyDeviceUsed(in EventSystem specificEventSystem)
        {
            AllowAndRefreshCurrentSelectableIfNeeded(in specificEventSystem);
            HideMouseDependingOfCurrentDevice();
        }

        /// <summary>
        /// Hides the cursor when the main device is a keyboard or gamepad and the matching option
        /// is on. It is skipped when the selection carries a SelectableMouseHidePreventer. This
        /// method only ever hides the cursor; UpdateModule shows it again on mouse movement.
        /// </summary>
        private void HideMouseDependingOfCurrentDevice()
        {
            if (_selectableMouseHidePreventer != null)
                return;

            if (!IInputManager.HasInstance)
                return;

            var device = InputManager.Instance.MainDevice;
            if (device != null)
            {
                // IsAssignableFrom also accepts derived types, so any device class deriving from
                // Gamepad or Keyboard matches.
                var deviceType = device.GetType();

                if (
                    (_hideMouseWhenKeyboardUsed && typeof(Keyboard).IsAssignableFrom(deviceType))
                    ||
                    (_hideMouseWhenGamepadUsed && typeof(Gamepad).IsAssignableFrom(deviceType))
                    )
                {
                    SetMouseCursorVisible(false);
                }
            }
        }

        /// <summary>
        /// Writes Cursor.visible and raises MouseVisibilityChanged only on an actual change, so
        /// repeated calls with the same value stay silent.
        /// </summary>
        private void SetMouseCursorVisible(bool visible)
        {
            if (Cursor.visible != visible)
            {
                Cursor.visible = visible;
                if (_mouseVisibilityChangedEvent != null)
                    _mouseVisibilityChangedEvent.Invoke(visible);
            }
        }

        private void AllowAndRefreshCurrentSelectableIfNeeded(in EventSystem specificEventSystem)
        {
            // Returns at once while selection is already allowed, so the refresh below runs only
            // on the first device use after mouse movement disallowed it.
            if (_allowCurrentSelectable)
                return;

            // The flag is raised before the refresh so the TrySetCurrentSelectable calls inside it
            // are no longer refused.
            _allowCurrentSelectable = true;
            RefreshSelectedObjectIfNoOne(in specificEventSystem);
        }

        /// <summary>
        /// Runs the base module's own handling first, then the custom dispatch. The action chain
        /// runs only when the navigation chain consumed nothing, so within one frame a consumed
        /// navigation input keeps every custom action from being sent.
        /// </summary>
        public override void Process()
        {
            base.Process();

            // Uses the same left-button raycast of pointer 0 as
            // TrySelectCurrentlyPointedSelectable.
            var pointedGameObject = GetMousePointerEventData(0).GetButtonState(PointerEventData.InputButton.Left).EventData.ButtonData.pointerCurrentRaycast.gameObject;
            if (pointedGameObject != _pointedGameObject)
            {
                var lastGameObject = _pointedGameObject;
                _pointedGameObject = pointedGameObject;
                PointedGameObjectChanged?.Invoke(lastGameObject, pointedGameObject);
            }

            // The custom events follow the EventSystem's sendNavigationEvents switch; with it off,
            // only the base handling and pointer tracking run.
            if (base.eventSystem.sendNavigationEvents)
            {
                if (!SendDrasarioCustomNavigationEventsToSelectedObject())
                {
                    SendDrasarioCustomActionEventsToSelectedObject();
                }
            }
        }

        /// <summary>
        /// Polls the mouse on each module update. On movement, a SelectableMouseHidePreventer on
        /// the selection only makes the cursor visible. Otherwise, with
        /// _disallowSelectableOnMouseMove on, a present selection is dropped and the cursor shown
        /// if that worked; with nothing selected, the cursor is shown only while selection is still
        /// allowed. With the option off, movement changes nothing here.
        /// </summary>
        public override void UpdateModule()
        {
            if (this.IsModuleSupported() && Mouse.current != null && Mouse.current.added)
            {
                // Shifting before reading makes the pair describe the last two polls. The first
                // poll compares against (0, 0), so it counts as movement unless the mouse is at
                // that spot.
                _lastMousePosition = _mousePosition;
                _mousePosition = Mouse.current.position.ReadValue();
                if (_mousePosition != _lastMousePosition)
                {
                    if (_selectableMouseHidePreventer != null)
                    {
                        SetMouseCursorVisible(true);
                    }
                    else if (_disallowSelectableOnMouseMove)
                    {
                        var eventSystem = base.eventSystem;
                        if (eventSystem != null && eventSystem.currentSelectedGameObject != null)
                        {
                            // Fails, leaving the cursor as it is, when the selection carries a
                            // SelectableDisallowPreventer.
                            if (TryDisallowCurrentSelectable(eventSystem))
                                SetMouseCursorVisible(true);
                        }
                        else if (eventSystem?.currentSelectedGameObject == null && _allowCurrentSelectable)
                        {
                            SetMouseCursorVisible(true);
                        }
                    }
                }
            }
        }

        public override bool IsModuleSupported()
        {
            // True with a mouse, or once EnhancedTouch is enabled, as Start does, even when no
            // mouse is present.
            return Mouse.current != null || EnhancedTouchSupport.enabled;
        }

        /// <summary>
        /// Once the base allows activation, any of these activates the module: movement between the
        /// last two mouse polls, a held left button, an active touch that began, moved or is
        /// stationary, or a main device reported by the input manager. Ended or cancelled touches
        /// alone don't count.
        /// </summary>
        public override bool ShouldActivateModule()
        {
            if (!base.ShouldActivateModule())
                return false;

            var shouldActivate = false;
            if (Mouse.current != null)
            {
                shouldActivate |= (_mousePosition - _lastMousePosition).sqrMagnitude > 0.0f;
                shouldActivate |= Mouse.current.added && Mouse.current.leftButton.IsPressed();
            }

            if (EnhancedTouchSupport.enabled)
            {
                for (var i = 0; i < EnhancedTouch.activeTouches.Count; ++i)
                {
                    var touch = EnhancedTouch.activeTouches[i];
                    shouldActivate |= touch.phase == UnityEngine.InputSystem.TouchPhase.Began || touch.phase == UnityEngine.InputSystem.TouchPhase.Moved || touch.phase == UnityEngine.InputSystem.TouchPhase.Stationary;
                }
            }

            // With a main device present, this alone activates the module, whatever the pointer is
            // doing.
            shouldActivate |= IInputManager.Instance.HasMainDevice;
            return shouldActivate;
        }

        /// <summary>
        /// Adds a preventer, skipping duplicates; the first one added makes CanProcess false.
        /// </summary>
        public void AddModulePreventer(object preventer)
        {
            if(!((IPreventer<object>)_inputPreventers).Contains(preventer))
            {
                _inputPreventers.Add(preventer);
            }
        }

        /// <summary>
        /// Removes a preventer; Update's selection upkeep resumes once the set is empty.
        /// </summary>
        public void RemoveModulePreventer(object preventer)
        {
            _inputPreventers.Remove(preventer);
        }

        /// <summary>
        /// Navigation chain in priority order: submit or cancel to the menu context, menu, back
        /// menu, tab move, zoom, primary move, secondary move. Each step runs only if no earlier
        /// handler used its event, and the result tells Process whether to skip the action chain.
        /// </summary>
        private bool SendDrasarioCustomNavigationEventsToSelectedObject()
        {
            var eventUsed = SendSubmitCancelEventToMenuContextGameObject();

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _menu, ExecuteDrasarioEvents.menuHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _backMenu, ExecuteDrasarioEvents.backMenuHandler);

            if (!eventUsed)
                eventUsed |= SendTabMoveEventToSelectedObject();

            if(!eventUsed)
                eventUsed |= SendZoomEventToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendPrimaryMoveEventToSelectedObject(ref _primaryDirection);

            if (!eventUsed)
                eventUsed |= SendSecondaryMoveEventToSelectedObject(ref _secondaryDirection);

            return eventUsed;
        }

        /// <summary>
        /// Forwards cancel, and forwards submit only when nothing is selected, to the active menu
        /// context's handler. With an ignore option on and something selected, the event data read
        /// from the base module's submit/cancel state replaces a fresh instance. A used flag
        /// already set on that data then suppresses the forward.
        /// </summary>
        private bool SendSubmitCancelEventToMenuContextGameObject()
        {
            var eventUsed = false;
            // The reflective read happens only when at least one ignore option is on.
            bool needToUseSubmitCancelEventData = _canIgnoreUsedCancelEvent || _canIgnoreUsedSubmitEvent;
            BaseEventData defaultEventData = GetBaseEventData();
            BaseEventData submitCancelEventData = null;
            if (needToUseSubmitCancelEventData)
                submitCancelEventData = GetSubmitCancelEventData();

            BaseEventData cancelEventDataToUse = _canIgnoreUsedCancelEvent ? submitCancelEventData : defaultEventData;
            BaseEventData submitEventDataToUse = _canIgnoreUsedSubmitEvent ? submitCancelEventData : defaultEventData;

            // With nothing selected, both use the fresh data, so the ignore options only matter
            // while an object is selected.
            if (base.eventSystem.currentSelectedGameObject == null)
            {
                cancelEventDataToUse = defaultEventData;
                submitEventDataToUse = defaultEventData;
            }

            if (cancelEventDataToUse != null && !cancelEventDataToUse.used)
                eventUsed = SendUnityEventToMenuContextGameObject(cancel, cancelHandler, cancelEventDataToUse);

            // Submit goes to the menu context only when nothing is selected and the cancel forward
            // didn't fire this call.
            if (submitEventDataToUse != null && !submitEventDataToUse.used && !eventUsed && base.eventSystem.currentSelectedGameObject == null)
                eventUsed = SendUnityEventToMenuContextGameObject(submit, submitHandler, submitEventDataToUse);

            return eventUsed;
        }

        /// <summary>
        /// Action chain, run only when the navigation chain consumed nothing. In priority order:
        /// pause, interact, the four alternative menus, the alternative axes, the d-pad directions,
        /// debug menu, tabs, zoom change, pages, then the hold actions and stick presses. The first
        /// event a handler uses ends the chain for this frame, so moving a step earlier gives it
        /// precedence over every later step bound to the same control.
        /// </summary>
        private void SendDrasarioCustomActionEventsToSelectedObject()
        {
            var eventUsed = SendCustomEventToSelectedGameObject(ref _pause, ExecuteDrasarioEvents.pauseHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _interact, ExecuteDrasarioEvents.interactHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeMenu, ExecuteDrasarioEvents.alternativeMenuHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeMenu2, ExecuteDrasarioEvents.alternativeMenu2Handler);
            
            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeMenu3, ExecuteDrasarioEvents.alternativeMenu3Handler);
            
            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeMenu4, ExecuteDrasarioEvents.alternativeMenu4Handler);
                
            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeAxisRight, ExecuteDrasarioEvents.alternativeAxisRightHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _alternativeAxisLeft, ExecuteDrasarioEvents.alternativeAxisLeftHandler);

            if (!eventUsed)
                eventUsed |= SendDirectionRightToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendDirectionLeftToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendDirectionUpToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendDirectionDownToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _debugMenu, ExecuteDrasarioEvents.debugMenuHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _tabPrevious, ExecuteDrasarioEvents.TabPreviousHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _tabNext, ExecuteDrasarioEvents.TabNextHandler);

            if (!eventUsed)
                eventUsed |= SendChangeZoomEventToSelectedObject();

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _pagePrevious, ExecuteDrasarioEvents.PagePreviousHandler);

            if (!eventUsed)
                eventUsed |= SendCustomEventToSelectedGameObject(ref _pageNext, ExecuteDrasarioEvents.PageNextHandler);

            if (!eventUsed)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _holdSubmit, ExecuteDrasarioEvents.submitHoldReadyHandler);

            if (!eventUsed)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _longHoldSubmit, ExecuteDrasarioEvents.submitLongHoldReadyHandler);

            if (!eventUsed)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _holdCancel, ExecuteDrasarioEvents.CancelHoldReadyHandler);

            if (!eventUsed)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _holdAlternativeMenu, ExecuteDrasarioEvents.AlternativeMenuHoldReadyHandler);

            if (!eventUsed)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _holdAlternativeMenu2, ExecuteDrasarioEvents.AlternativeMenu2HoldReadyHandler);

            if (!eventUsed && _leftStickPress != null)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _leftStickPress, ExecuteDrasarioEvents.LeftStickPressHandler);

            if (!eventUsed && _rightStickPress != null)
                eventUsed |= SendHoldEventToSelectedGameObject(ref _rightStickPress, ExecuteDrasarioEvents.RightStickPressHandler);
        }

        /// <summary>
        /// Sends a standard Unity event to the active context's handler object, never to the
        /// selection. Once the action performed this frame and a context exists, the data is marked
        /// used even if no handler in the hierarchy took it, so the caller treats the input as
        /// consumed. It returns false when the action reference can't be used.
        /// </summary>
        private bool SendUnityEventToMenuContextGameObject<T>(InputActionReference actionReference, ExecuteEvents.EventFunction<T> callbackFunction, BaseEventData data)
            where T : IEventSystemHandler
        {
            if (!IsValidForInputHandling(actionReference))
                return false;

            if (TryGetMenuContextToSendEventTo(out var objectToSendEventTo) && actionReference.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);

                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, callbackFunction);
                // Marking the data used here makes the submit check in the caller fail when cancel
                // already went out through the same fresh instance.
                data.Use();
            }

            return data != null && data.used;
        }

        /// <summary>
        /// Rebinds the serialized reference to the module's current actionsAsset when they differ
        /// and writes the result back through ref, so the lookup runs once per asset change. If the
        /// map or action is missing, the field becomes null and later calls return false. The event
        /// goes to the selection or, with nothing selected, to the context handler, and the method
        /// returns true only when a handler called Use on the data.
        /// </summary>
        private bool SendCustomEventToSelectedGameObject<T>(ref InputActionReference actionReference, ExecuteEvents.EventFunction<T> callbackFunction)
            where T : UnityEngine.EventSystems.IEventSystemHandler
        {
            if (actionReference != null && actionReference.asset != base.actionsAsset)
                actionReference = UpdateReferenceForNewAsset(actionReference);

            if (!IsValidForInputHandling(actionReference))
                return false;

            // GetBaseEventData hands back the module's shared instance after resetting it, so used
            // starts false for each send.
            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && actionReference.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, callbackFunction);
            }

            return data.used;
        }

        /// <summary>
        /// Axis form of SendCustomEventToSelectedGameObject: it reads the action as a Vector2,
        /// turns it into AxisEventData with the dead zone, and dispatches on the frame the action
        /// performs.
        /// </summary>
        private bool SendCustomAxisEventToSelectedGameObject<T>(ref InputActionReference actionReference, ExecuteEvents.EventFunction<T> callbackFunction)
            where T : UnityEngine.EventSystems.IEventSystemHandler
        {
            if (actionReference != null && actionReference.asset != base.actionsAsset)
                actionReference = UpdateReferenceForNewAsset(actionReference);

            if (!IsValidForInputHandling(actionReference))
                return false;

            var value = actionReference.action.ReadValue<Vector2>();
            var data = this.GetAxisEventData(value.x, value.y, _axisDeadZone);
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && actionReference.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, callbackFunction);
            }

            return data.used;
        }

        /// <summary>
        /// Checks no performed edge: it dispatches on every frame the zoom value is above zero, so
        /// a held positive input repeats. _zoom is read as assigned, without rebinding to
        /// actionsAsset.
        /// </summary>
        private bool SendChangeZoomEventToSelectedObject()
        {
            if (!IsValidForInputHandling(_zoom))
                return false;

            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && _zoom.action.ReadValue<float>() > 0f)
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.changeZoomHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Right, left, up and down each test the sign of one d-pad component on a frame the action
        /// performed. A diagonal press such as (1, 1) offers Right first; Up gets its turn only if
        /// no handler used Right, because Left and Down fail their sign tests.
        /// </summary>
        private bool SendDirectionRightToSelectedObject()
        {
            if (!IsValidForInputHandling(_dPadDirection))
                return false;

            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && _dPadDirection.action.ReadValue<Vector2>().x > 0f && _dPadDirection.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.directionRightHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Mirrors the right sender, with x below zero.
        /// </summary>
        private bool SendDirectionLeftToSelectedObject()
        {
            if (!IsValidForInputHandling(_dPadDirection))
                return false;

            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && _dPadDirection.action.ReadValue<Vector2>().x < 0f && _dPadDirection.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.directionLeftHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Mirrors the right sender on y, with y above zero.
        /// </summary>
        private bool SendDirectionUpToSelectedObject()
        {
            if (!IsValidForInputHandling(_dPadDirection))
                return false;

            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && _dPadDirection.action.ReadValue<Vector2>().y > 0f && _dPadDirection.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.directionUpHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Mirrors the up sender, with y below zero.
        /// </summary>
        private bool SendDirectionDownToSelectedObject()
        {
            if (!IsValidForInputHandling(_dPadDirection))
                return false;

            var data = this.GetBaseEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && _dPadDirection.action.ReadValue<Vector2>().y < 0f && _dPadDirection.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.directionDownHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Maps the zoom value onto the vertical axis: 0.5 gives MoveDirection.Up, -0.5 gives Down,
        /// and a value within the dead zone sends nothing. It fires on each frame the value is
        /// outside the dead zone, not only when the action performs.
        /// </summary>
        private bool SendZoomEventToSelectedObject()
        {
            if (!IsValidForInputHandling(_zoom))
                return false;

            var data = this.GetAxisEventData(0f, _zoom.action.ReadValue<float>(), _axisDeadZone);
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && data.moveDir != MoveDirection.None)
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.zoomHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Horizontal counterpart of the zoom sender: a tab value of 0.7 gives MoveDirection.Right
        /// and -0.7 gives Left. With y fixed at 0, any value outside the dead zone has the larger
        /// x, so Up and Down never occur.
        /// </summary>
        private bool SendTabMoveEventToSelectedObject()
        {
            if (!IsValidForInputHandling(_tabMove))
                return false;

            var data = this.GetAxisEventData(_tabMove.action.ReadValue<float>(), 0f, _axisDeadZone);
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && data.moveDir != MoveDirection.None)
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.tabMoveHandler);
            }

            return data.used;
        }

        /// <summary>
        /// Primary navigation with three outcomes. An INavigationOverrider on the target may pick
        /// the next selectable itself, which is then selected directly. Otherwise, a stick outside
        /// the dead zone sends a move on every frame it is held, with no repeat delay here. When
        /// the stick returns inside the dead zone, one stop event is sent, and
        /// _lastPrimaryMoveWasStop keeps idle frames from repeating it.
        /// </summary>
        private bool SendPrimaryMoveEventToSelectedObject(ref InputActionReference actionReference)
        {
            if (actionReference != null && actionReference.asset != base.actionsAsset)
                actionReference = UpdateReferenceForNewAsset(actionReference);

            if (!IsValidForInputHandling(actionReference))
                return false;

            var value = actionReference.action.ReadValue<Vector2>();
            var data = this.GetAxisEventData(value.x, value.y, _axisDeadZone);
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo))
            {
                var overrider = objectToSendEventTo?.GetComponent<INavigationOverrider>();
                if (overrider != null && overrider.TryOverrideMove(objectToSendEventTo, data, out var selectable) && selectable != null)
                {
                    _lastPrimaryMoveWasStop = false;
                    TrySetCurrentSelectable(selectable.gameObject);

                    var eventSystem = base.eventSystem;
                    this.NotifyDeviceUsed(in eventSystem);
                    // No event was dispatched on this path, so used is true only if the overrider
                    // called Use; otherwise the chain continues.
                    return data.used;
                }

                if (data.moveDir != MoveDirection.None)
                {
                    // The selection is captured before dispatch so the check below can tell
                    // whether the move went anywhere.
                    var previousSelectable = base.eventSystem.currentSelectedGameObject;

                    _lastPrimaryMoveWasStop = false;
                    var eventSystem = base.eventSystem;
                    this.NotifyDeviceUsed(in eventSystem);
                    ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.primaryMoveHandler);

                    var selectableAfterMove = base.eventSystem.currentSelectedGameObject;
                    // A move that leaves the same object selected counts as failed, except when
                    // that object's navigation mode is None; an object without a Selectable still
                    // counts as failed. Example: Right on the rightmost button of a row keeps it
                    // selected, so MoveFailedEvent receives MoveDirection.Right.
                    if (previousSelectable != null && selectableAfterMove != null && previousSelectable == selectableAfterMove)
                    {
                        var moveFailed = true;

                        var previousSelectableSelectable = selectableAfterMove.GetComponent<Selectable>();
                        if (previousSelectableSelectable != null)
                        {
                            if (previousSelectableSelectable.navigation.mode == Navigation.Mode.None)
                                moveFailed = false;
                        }

                        if (_moveFailedEvent != null)
                        {
                            if (moveFailed)
                                _moveFailedEvent(data.moveDir);
                        }
                    }
                }
                else if (!_lastPrimaryMoveWasStop)
                {
                    // The flag starts false, so the first idle frame after startup also sends one
                    // stop event.
                    _lastPrimaryMoveWasStop = true;
                    var eventSystem = base.eventSystem;
                    this.NotifyDeviceUsed(in eventSystem);
                    ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.primaryMoveStopHandler);
                }
            }

            return data.used;
        }

        /// <summary>
        /// Same move and stop pattern as the primary sender, without the overrider or failure
        /// detection. It keeps its own stop flag, so one stick's stop event is not held back by the
        /// other.
        /// </summary>
        private bool SendSecondaryMoveEventToSelectedObject(ref InputActionReference actionReference)
        {
            if (actionReference != null && actionReference.asset != base.actionsAsset)
                actionReference = UpdateReferenceForNewAsset(actionReference);

            if (!IsValidForInputHandling(actionReference))
                return false;

            var value = actionReference.action.ReadValue<Vector2>();
            var data = this.GetAxisEventData(value.x, value.y, _axisDeadZone);
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo))
            {
                if (data.moveDir != MoveDirection.None)
                {
                    _lastSecondaryMoveWasStop = false;
                    var eventSystem = base.eventSystem;
                    this.NotifyDeviceUsed(in eventSystem);
                    ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.secondaryMoveHandler);
                }
                else if (!_lastSecondaryMoveWasStop)
                {
                    _lastSecondaryMoveWasStop = true;
                    var eventSystem = base.eventSystem;
                    this.NotifyDeviceUsed(in eventSystem);
                    ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, ExecuteDrasarioEvents.secondaryMoveStopHandler);
                }
            }

            return data.used;
        }

        /// <summary>
        /// Like SendCustomEventToSelectedGameObject, but it dispatches a HoldEventData. It fires on
        /// the frame the action performs; no hold time is measured here.
        /// </summary>
        private bool SendHoldEventToSelectedGameObject<T>(ref InputActionReference actionReference, ExecuteEvents.EventFunction<T> callbackFunction)
            where T : IEventSystemHandler
        {
            if (actionReference != null && actionReference.asset != base.actionsAsset)
                actionReference = UpdateReferenceForNewAsset(actionReference);

            if (!IsValidForInputHandling(actionReference))
                return false;

            // The shared hold data is reset on each fetch, so used reflects this send only.
            var data = GetHoldEventData();
            if (TryGetObjectToSendEventTo(out var objectToSendEventTo) && actionReference.action.WasPerformedThisFrame())
            {
                var eventSystem = base.eventSystem;
                this.NotifyDeviceUsed(in eventSystem);
                ExecuteEvents.ExecuteHierarchy(objectToSendEventTo, data, callbackFunction);
            }

            return data.used;
        }
#endregion

#region Getters

        /// <summary>
        /// Returns the EventSystem's active module when it is of this type, and null otherwise,
        /// including when no EventSystem is current.
        /// </summary>
        public static InputSystemCustomUIInputModule Module()
        {
            if (EventSystem.current != null && EventSystem.current.currentInputModule != null && EventSystem.current.currentInputModule is InputSystemCustomUIInputModule)
                return EventSystem.current.currentInputModule as InputSystemCustomUIInputModule;

            return null;
        }

        public static bool IsDeviceAnAppleTVRemote(InputDevice device)
        {
            return false;
        }
        public static bool IsCurrentDeviceAnAppleTVRemote()
        {
            return IsDeviceAnAppleTVRemote(IInputManager.Instance.MainDevice);
        }

        /// <summary>
        /// Selects the object directly and updates every cached field to match, so Update sees no
        /// change and neither records it in history nor raises SelectableChanged. It is refused
        /// when no EventSystem is available, or while selection is disallowed and the target lacks
        /// a SelectableDisallowPreventer. A null target clears the selection when selection is
        /// allowed.
        /// </summary>
        public bool TrySetCurrentSelectable(GameObject selectableGameObject, EventSystem eventSystem = null)
        {
            if (eventSystem == null)
                eventSystem = base.eventSystem;

            if (eventSystem == null)
                return false;

            // The preventer is looked up first because its presence decides whether a disallowed
            // selection may go ahead.
            var selectableDisallowPreventer = selectableGameObject?.GetComponent<SelectableDisallowPreventer>();
            if (!_allowCurrentSelectable && selectableDisallowPreventer == null)
                return false;

            _currentSelectable = selectableGameObject?.GetComponent<Selectable>();
            _current = selectableGameObject;
            _selectableDisallowPreventer = selectableDisallowPreventer;
            _selectableMouseHidePreventer = _current?.GetComponent<SelectableMouseHidePreventer>();
            eventSystem.SetSelectedGameObject(selectableGameObject);
            return true;
        }

        /// <summary>
        /// Clears the selection and every cached field. On the next Update with a main device
        /// present, the empty cache triggers a refresh unless selection is disallowed.
        /// </summary>
        public bool SetCurrentSelectableToNull(EventSystem eventSystem = null)
        {
            if (eventSystem == null)
                eventSystem = base.eventSystem;

            if (eventSystem == null)
                return false;

            _currentSelectable = null;
            _current = null;
            _selectableDisallowPreventer = null;
            _selectableMouseHidePreventer = null;
            eventSystem.SetSelectedGameObject(null);
            return true;
        }
#endregion

#region Menu Context Management

        /// <summary>
        /// _allowExitToHome becomes true only after AllowExitToHomeRoutine has waited; the routine
        /// handle lets SetAllowExitToHome cancel a pending wait.
        /// </summary>
        private bool _allowExitToHome;
        private IEnumerator _allowExitToHomeRoutine = null;

        /// <summary>
        /// Record whether the last primary or secondary dispatch was a stop, so each stick sends
        /// one stop event per release instead of one on every idle frame.
        /// </summary>
        private bool _lastPrimaryMoveWasStop = false;
        private bool _lastSecondaryMoveWasStop = false;

        /// <summary>
        /// True when no preventer is registered; it gates only Update's selection upkeep, not
        /// Process.
        /// </summary>
        private bool CanProcess
        {
            get
            {
                return ((IPreventer<object>)_inputPreventers).IsEmpty();
            }
        }

        /// <summary>
        /// A change of main device re-evaluates exit-to-home, since it depends on the device type.
        /// </summary>
        private void OnMainDeviceChanged(InputDevice oldDevice, InputDevice newDevice)
        {
            CheckExitToHome();
        }

        private void OnContextChange(MenuContext context)
        {
            ChangeContext();
        }

        /// <summary>
        /// Empties the history so the next refresh can't return to a selectable remembered from the
        /// previous context, then re-evaluates exit-to-home.
        /// </summary>
        public void ChangeContext(MenuContext context = null)
        {
            _selectableHistory.Clear();
            CheckExitToHome();
        }

        /// <summary>
        /// Requests exit-to-home only when a main device exists, the device test passes and the
        /// latest menu context allows it; every other case disallows it at once.
        /// </summary>
        private void CheckExitToHome()
        {
            if (IInputManager.Instance.HasMainDevice && IsCurrentDeviceAnAppleTVRemote())
            {
                var lastContext = MenuContextManager.Instance.GetLastContext();
                if (lastContext != null && lastContext.AllowExitToHome())
                {
                    SetAllowExitToHome(true);
                    return;
                }
            }
            SetAllowExitToHome(false);
        }
        
        /// <summary>
        /// Disallowing takes effect at once and cancels a pending wait. Allowing starts the delayed
        /// routine only when exit is not yet allowed and no wait is running, so repeated true calls
        /// don't restart the timer.
        /// </summary>
        private void SetAllowExitToHome(bool value)
        {
            if (!value)
            {
                _allowExitToHome = false;

                if (_allowExitToHomeRoutine != null)
                {
                    StopCoroutine(_allowExitToHomeRoutine);
                    _allowExitToHomeRoutine = null;
                }
            }
            else if (!_allowExitToHome && _allowExitToHomeRoutine == null)
            {
                _allowExitToHomeRoutine = AllowExitToHomeRoutine();
                StartCoroutine(_allowExitToHomeRoutine);
            }
        }

        private const float DELAY_BEFORE_ALLOWING_EXIT = 0.1f;
        /// <summary>
        /// Counts unscaled time, so a timeScale of 0 doesn't stall it. At 60 frames per second each
        /// step adds about 0.0167, so the flag flips after roughly six frames.
        /// </summary>
        private IEnumerator AllowExitToHomeRoutine()
        {
            float timer = 0f;
            while (timer < DELAY_BEFORE_ALLOWING_EXIT)
            {
                timer += Time.unscaledDeltaTime;
                yield return null;
            }
            _allowExitToHome = true;
        }
#endregion

#region Reflection Getters

        /// <summary>
        /// Reads the event data that InputSystemUIInputModule keeps in its non-public
        /// m_SubmitCancelState field and caches it. If the field or its eventData member is
        /// missing, GetField returns null and the following GetValue call throws. A value that
        /// isn't a BaseEventData leaves the cache null, so the lookup is retried on the next call.
        /// </summary>
        private BaseEventData GetSubmitCancelEventData()
        {
            if (_submitCancelEventData != null)
                return _submitCancelEventData;

            var submitCancelField = typeof(InputSystemUIInputModule).GetField("m_SubmitCancelState", BindingFlags.Instance | BindingFlags.NonPublic);
            var submitCancelEvent = submitCancelField.GetValue(this);

            var eventDataField = submitCancelEvent.GetType().GetField("eventData", BindingFlags.Public | BindingFlags.Instance);
            var submitCancelEventData = eventDataField.GetValue(submitCancelEvent);

            _submitCancelEventData = submitCancelEventData as BaseEventData;
            return _submitCancelEventData;
        }

#endregion

#region Overrider Right/Left Actions

        /// <summary>
        /// Finds the action with the same map name and action name in the module's current
        /// actionsAsset and wraps it in a new reference. It returns null when the original action,
        /// the map or the new action is missing; the false arguments make the lookups return null
        /// instead of throwing.
        /// </summary>
        private InputActionReference UpdateReferenceForNewAsset(InputActionReference actionReference)
        {
            var originalAction = actionReference?.action;
            if (originalAction == null)
                return null;

            var actionMap = originalAction.actionMap;
            var actionMapParent = base.actionsAsset?.FindActionMap(actionMap.name, false);
            if (actionMapParent == null)
                return null;

            var newAction = actionMapParent.FindAction(originalAction.name, false);
            if (newAction == null)
                return null;

            return InputActionReference.Create(newAction);
        }

#endregion

#region Refresh Selectable

        /// <summary>
        /// With no menu context, the selection is cleared. With a context that has a handler, the
        /// handler's RefreshSelection decides and the found selectable is not used; without a
        /// handler, the found one is selected directly. When nothing is found, the selection is
        /// left as it is.
        /// </summary>
        private void RefreshSelectedObject(in EventSystem specificEventSystem)
        {
            var context = MenuContextManager.Instance.GetLastContext();
            if (context == null)
            {
                SetCurrentSelectableToNull(specificEventSystem);
                return;
            }

            if (TryFindSelectable(context, out var selectable))
            {
                if (context != null && context.Handler != null)
                {
                    context.Handler.RefreshSelection(specificEventSystem);
                }
                else
                {
                    TrySetCurrentSelectable(selectable, specificEventSystem);
                }
            }
        }

        /// <summary>
        /// Searches the history, then the context handler's first selectable, then the scene. With
        /// a handler present, the context step succeeds even when GetFirstSelectable returns null,
        /// so the scene is searched only when the history fails and there is no handler.
        /// </summary>
        private bool TryFindSelectable(MenuContext context, out GameObject selectable)
        {
            if (TryFindSelectableInHistory(out selectable)) return true;
            if (TryFindSelectableInContext(context, out selectable)) return true;
            if (TryFindSelectableInScene(out selectable)) return true;
            return false;
        }

        /// <summary>
        /// Walks the history oldest first and returns the first entry that still exists, is active
        /// and enabled, and is interactable. Example: history [A, B, C] with A destroyed and B
        /// disabled yields C.
        /// </summary>
        private bool TryFindSelectableInHistory(out GameObject gameObject)
        {
            foreach (var selectable in _selectableHistory)
            {
                if (selectable != null && selectable.isActiveAndEnabled && selectable.IsInteractable())
                {
                    gameObject = selectable.gameObject;
                    return true;
                }
            }
            gameObject = null;
            return false;
        }

        private bool TryFindSelectableInContext(MenuContext context, out GameObject gameObject)
        {
            if (context != null && context.Handler != null)
            {
                gameObject = context.Handler.GetFirstSelectable();
                return true;
            }
            gameObject = null;
            return false;
        }

        /// <summary>
        /// A failed search is logged and leaves the selection unchanged in the caller.
        /// </summary>
        private bool TryFindSelectableInScene(out GameObject gameObject)
        {
            var selectable = GameObject.FindFirstObjectByType<Selectable>();
            if (selectable != null)
            {
                gameObject = selectable.gameObject;
                return true;
            }
            IDrasarioLogger.Log<CoreTags.Inputs>("Couldn't find a single active Selectable object in Scene. Gamepad controls may not function.");
            gameObject = null;
            return false;
        }

        /// <summary>
        /// An action can be used only with a reference, an asset behind it, and that asset enabled.
        /// The senders check this before reading the action, so actions that are disabled or
        /// unassigned are skipped silently.
        /// </summary>
        private bool IsValidForInputHandling(InputActionReference actionReference)
        {
            if (actionReference == null)
            {
                return false;
            }

            if (actionReference.asset == null)
            {
                return false;
            }

            if (!actionReference.asset.enabled)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Prefers the EventSystem's selection and falls back to the active context's handler
        /// object, so custom events still reach a menu when nothing is selected.
        /// </summary>
        private bool TryGetObjectToSendEventTo(out GameObject objectToSendEventTo)
        {
            if (base.eventSystem.currentSelectedGameObject != null)
            {
                objectToSendEventTo = base.eventSystem.currentSelectedGameObject;
                return true;
            }

            if (TryGetMenuContextToSendEventTo(out objectToSendEventTo))
                return true;

            objectToSendEventTo = null;
            return false;
        }

        /// <summary>
        /// Returns the handler object of the most recent menu context, or false when there is no
        /// context or it has no handler.
        /// </summary>
        private bool TryGetMenuContextToSendEventTo(out GameObject menuContextObject)
        {
            var lastContext = MenuContextManager.Instance.GetLastContext();
            if (lastContext != null && lastContext.Handler != null)
            {
                menuContextObject = lastContext.Handler.gameObject;
                return true;
            }

            menuContextObject = null;
            return false;
        }
#endregion

#region Custom ModifierKey

        /// <summary>
        /// One instance, created on first use against the current EventSystem and reused for every
        /// hold send.
        /// </summary>
        private HoldEventData _holdEventData;

        private HoldEventData GetHoldEventData()
        {
            if (_holdEventData == null)
                _holdEventData = new HoldEventData(base.eventSystem);

            // Reset runs before each send, as GetBaseEventData does for the shared base data, so a
            // used flag from an earlier send doesn't end the chain.
            _holdEventData.Reset();

            return _holdEventData;
        }

#endregion
    }
}
