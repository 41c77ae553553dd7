/*
 * Forwards UI input from the event system and the project's input interfaces to an assigned
 * MenuContext, and controls whether the handler reacts to that input. Each forwarding method does
 * nothing while no context is assigned. Confirm-style actions (cancel, submit, menu, back,
 * interact, escape, alternative menus) are also dropped while IsInteractable is false, but
 * movement, direction, page, tab, hold, stick and pointer events are forwarded regardless.
 * Interactability is stored either in the CanvasGroup or, when _disableNavigationInNonCyclic is
 * set, by switching child selectables' navigation off and back on. Focus enter/exit and
 * main-gamepad connect/disconnect both rewrite IsInteractable; the gamepad notifications arrive
 * through a subscription that SetupCallbacks adds and TearDownCallbacks or OnDisable removes.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Core.Platforms;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasario.Core.UI
{
    /// <summary>
    /// This class is meant to be inherited from and logic to handle UI events should be inserted into the appropriate methods.
    /// All these methods are basically interfaces to allow the same implementation to react to multiple inputs or executed on multiple devices with different setups
    /// </summary>
    [RequireComponent(typeof(CanvasGroup))]
    public partial class
        BaseUIHandler : MonoBehaviour, IMenuCommandsHandler, ICancelHandler, IEventSystemHandler, ISubmitHandler, IMenuHandler, IBackMenuHandler,
        IInteractHandler, IEscapeHandler, IAlternativeMenuHandler, IAlternativeMenu2Handler, IAlternativeMenu3Handler, IAlternativeMenu4Handler,
        IAlternativeAxisRightHandler, IAlternativeAxisLeftHandler, IDirectionRightHandler, IDirectionLeftHandler, IDirectionUpHandler, IDirectionDownHandler,
        IDebugMenuHandler, IPrimaryMoveHandler, ISecondaryMoveHandler, IZoomHandler, ITabMoveHandler, IPrimaryMoveStopHandler, ISecondaryMoveStopHandler,
        IPagePreviousHandler, IPageNextHandler, ITabPreviousHandler, ITabNextHandler, IAlternativeMenuHoldReadyHandler, IAlternativeMenu2HoldReadyHandler,
        ISubmitHoldReadyHandler, ICancelHoldReadyHandler, ISubmitLongHoldReadyHandler, ILeftStickPressHandler, IRightStickPressHandler,
        IPointerClickHandler, IPointerDownHandler, IPointerUpHandler, IDragHandler, IScrollHandler
    {
        /// <summary>
        /// Written on every set of IsInteractable, but only read back when
        /// _disableNavigationInNonCyclic is true; otherwise the CanvasGroup is the source of truth.
        /// </summary>
        private bool _shouldBeInteractable = true;

        [Header("BaseUIHandler")]
        [SerializeField] private Selectable _defaultSelectable = null;

        /// <summary>
        /// When true, IsInteractable leaves the CanvasGroup untouched and strips or restores child
        /// navigation through SetSelectablesNavigation instead.
        /// </summary>
        [SerializeField] private bool _disableNavigationInNonCyclic = false;

        /// <summary>
        /// Target of all forwarded input; while null, every forwarding method and the focus methods
        /// do nothing.
        /// </summary>
        private MenuContext _menuContext = null;

        /// <summary>
        /// Cached in Awake and fetched again on demand in the IsInteractable setter; the getter
        /// treats a missing group as interactable.
        /// </summary>
        private CanvasGroup _canvasGroup = null;
        private Action<bool> _interactableChangedEvent = null;

        /// <summary>
        /// Saved original navigation modes of child selectables switched to None, so they can be
        /// put back on re-enable.
        /// </summary>
        private List<Pair<Selectable, Navigation.Mode>> _selectableStateList = new List<Pair<Selectable, Navigation.Mode>>();

        #region Events

        public event Action<bool> InteractableChanged
        {
            add
            {
                // Removing before adding keeps a handler from being subscribed twice: adding the
                // same delegate twice still leaves a single subscription.
                _interactableChangedEvent -= value;
                _interactableChangedEvent += value;
            }
            remove => _interactableChangedEvent -= value;
        }

        /// <summary>
        /// Raised by OnStartDestroying; uses the same remove-then-add pattern so each handler is
        /// notified once.
        /// </summary>
        protected Action _pendingDestroyEvent = null;
        public event Action MenuPendingDestroyEvent
        {
            add
            {
                _pendingDestroyEvent -= value;
                _pendingDestroyEvent += value;
            }
            remove
            {
                _pendingDestroyEvent -= value;
            }
        }

        #endregion Events

        public virtual MenuContext MenuContext
        {
            get { return _menuContext; }
            set
            {
                // Only stores the reference; no focus or selection update follows from assigning a
                // context.
                _menuContext = value;
            }
        }

        /// <summary>
        /// Does not actually disable, but only prevents reaction to gamepad or mouse events.
        /// Can be disabled without disabling the GameObject, which would cause the destruction of the State object and possible reset of variables related to
        /// the implementation of this Handler.
        /// </summary>
        public virtual bool IsInteractable
        {
            get
            {
                if (_disableNavigationInNonCyclic)
                {
                    // In navigation mode the CanvasGroup is never written, so the stored flag is
                    // the only reliable state.
                    return _shouldBeInteractable;
                }

                // A handler without a CanvasGroup always counts as interactable.
                return (!_canvasGroup) || _canvasGroup.interactable;
            }

            set
            {
                _shouldBeInteractable = value;

                if (!_disableNavigationInNonCyclic)
                {
                    // The setter can run before Awake has cached the group, so it is looked up
                    // here when missing.
                    if (_canvasGroup == null)
                    {
                        _canvasGroup = GetComponent<CanvasGroup>();
                    }

                    if (_canvasGroup != null)
                    {
                        _canvasGroup.interactable = value;
                    }

                    // The event fires on every set, even when the value did not change.
                    _interactableChangedEvent?.Invoke(value);
                }
                else
                {
                    // The CanvasGroup keeps its current interactable state here; only child
                    // navigation modes change.
                    SetSelectablesNavigation(value);
                    _interactableChangedEvent?.Invoke(value);
                }
            }
        }

        public void SetupCallbacks()
        {
            // Make sure no callback will be registered twice in a row
            TearDownCallbacks();

            _SetupInternalCallbacks();

            // Setup handler specific callbacks AFTER in case we need some additional events
            // whose setup depends on the generic ones
            SetupHandlerCallbacks();
        }
        /// <summary>
        /// Subclass hook, run by SetupCallbacks after the internal device subscription is in place.
        /// </summary>
        public virtual void SetupHandlerCallbacks() { }

        public void TearDownCallbacks()
        {
            _TearDownInternalCallbacks();
            TearDownHandlerCallbacks();
        }

        /// <summary>
        /// Subclass hook, also reached from OnDisable through TearDownCallbacks.
        /// </summary>
        public virtual void TearDownHandlerCallbacks() { }

        public void OnFocusEnter()
        {
            // Focus changes are ignored until a context is assigned, so focus entered before
            // assignment never sets IsInteractable.
            if (_menuContext != null)
            {
                _OnFocusEnter();
            }
        }

        public void OnFocusExit()
        {
            if (_menuContext != null)
            {
                _OnFocusExit();
            }
        }

        public virtual void OnStartDestroying()
        {
            // Subclasses that override this must call the base method, or MenuPendingDestroyEvent
            // subscribers are never told.
            _pendingDestroyEvent?.Invoke();
        }

        /// <summary>
        /// Sets the current selectable and bypasses the `last selectable` safecheck on the menu context.
        /// </summary>
        /// <param name="selectable">Desired selectable to be set as current.</param>
        public virtual void ForceSelectable(EventSystem eventSystem, GameObject selectable)
        {
            if (_menuContext != null)
            {
                // LastSelectable is recorded even while not interactable; only the event-system
                // update is skipped in that case.
                _menuContext.LastSelectable = selectable;

                if (IsInteractable)
                {
                    // Unlike SetCurrentSelectable, the selectable is passed straight to the
                    // context instead of letting it rebuild selection from LastSelectable.
                    _menuContext.ForceSelectionState(eventSystem, selectable);
                }
            }
        }

        /// <summary>
        /// Sets the current selectable only if it is included in the existing context selectables list.
        /// </summary>
        /// <param name="selectable">Desired selectable to be set as current.</param>
        public virtual void SetCurrentSelectable(EventSystem eventSystem, GameObject selectable)
        {
            if (_menuContext != null)
            {
                _menuContext.LastSelectable = selectable;

                if (IsInteractable)
                {
                    // The context receives only the event system and works from the LastSelectable
                    // stored just above.
                    _menuContext.SetupSelectionState(eventSystem);
                }
            }
        }

        /// <summary>
        /// The selectable focused first when the handler gets focus: the default selectable set on
        /// the handler, or none.
        /// </summary>
        public virtual GameObject GetFirstSelectable()
        {
            return _defaultSelectable != null ? _defaultSelectable.gameObject : null;
        }

        public GameObject GetCurrentSelectable()
        {
            if (_menuContext == null)
            {
                return null;
            }

            return _menuContext.LastSelectable;
        }

        public virtual void RefreshSelection(EventSystem eventSystem)
        {
            // If GetFirstSelectable returns null, LastSelectable is set to null as well.
            SetCurrentSelectable(eventSystem, GetFirstSelectable());
        }

        // Order of calls : OnCancel -> OnClick -> OnBackMenu

        public virtual void OnCancel(BaseEventData eventData)
        {
            // Button-like actions are blocked while not interactable, so a menu that lost focus to
            // another context ignores them.
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnCancel(eventData);
            }
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnSubmit(eventData);
            }
        }

        public virtual void OnMenu(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnMenu(eventData);
            }
        }

        public virtual void OnBackMenu(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnBackMenu(eventData);
            }
        }

        public virtual void OnInteract(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnInteract(eventData);
            }
        }

        public virtual void OnPrimaryMove(AxisEventData eventData)
        {
            // Axis events pass through even when the handler is not interactable.
            if (_menuContext != null)
            {
                _menuContext.OnPrimaryMove(eventData);
            }
        }

        public virtual void OnSecondaryMove(AxisEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnSecondaryMove(eventData);
            }
        }

        public virtual void OnPrimaryMoveStop(AxisEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPrimaryMoveStop(eventData);
            }
        }

        public virtual void OnSecondaryMoveStop(AxisEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnSecondaryMoveStop(eventData);
            }
        }

        public virtual void OnZoom(AxisEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnZoom(eventData);
            }
        }

        public virtual void OnTabMove(AxisEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnTabMove(eventData);
            }
        }

        public virtual void OnEscape(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnEscape(eventData);
            }
        }

        public virtual void OnAlternativeMenu(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnAlternativeMenu(eventData);
            }
        }

        public virtual void OnAlternativeMenu2(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnAlternativeMenu2(eventData);
            }
        }

        public virtual void OnAlternativeMenu3(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnAlternativeMenu3(eventData);
            }
        }

        public virtual void OnAlternativeMenu4(BaseEventData eventData)
        {
            if (_menuContext != null && IsInteractable)
            {
                _menuContext.OnAlternativeMenu4(eventData);
            }
        }

        /// <summary>
        /// Direction and alternative-axis events also skip the interactable check.
        /// </summary>
        public virtual void OnAlternativeAxisRight(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnAlternativeAxisRight(eventData);
            }
        }

        public virtual void OnAlternativeAxisLeft(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnAlternativeAxisLeft(eventData);
            }
        }

        public virtual void OnDirectionRight(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDirectionRight(eventData);
            }
        }

        public virtual void OnDirectionLeft(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDirectionLeft(eventData);
            }
        }

        public virtual void OnDirectionUp(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDirectionUp(eventData);
            }
        }

        public virtual void OnDirectionDown(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDirectionDown(eventData);
            }
        }

        public virtual void OnDebugMenu(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDebugMenu(eventData);
            }
        }

        /// <summary>
        /// From here the forwarding methods are non-virtual, so subclasses cannot override page,
        /// tab, hold, stick or pointer handling.
        /// </summary>
        public void OnPagePrevious(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPagePrevious(eventData);
            }
        }

        public void OnPageNext(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPageNext(eventData);
            }
        }

        public void OnTabPrevious(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnTabPrevious(eventData);
            }
        }

        public void OnTabNext(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnTabNext(eventData);
            }
        }

        /// <summary>
        /// Hold-ready notifications carry HoldEventData and skip the interactable check.
        /// </summary>
        public void OnAlternativeMenuHoldReady(HoldEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnAlternativeMenuHoldReady(eventData);
            }
        }

        public void OnAlternativeMenu2HoldReady(HoldEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnAlternativeMenu2HoldReady(eventData);
            }
        }

        public void OnSubmitHoldReady(HoldEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnSubmitHoldReady(eventData);
            }
        }

        public void OnSubmitLongHoldReady(HoldEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnSubmitLongHoldReady(eventData);
            }
        }

        public void OnCancelHoldReady(HoldEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnCancelHoldReady(eventData);
            }
        }

        public void OnLeftStickPress(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnLeftStickPress(eventData);
            }
        }

        /// <summary>
        /// Pointer events are forwarded whether or not the CanvasGroup is interactable.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPointerClick(eventData);
            }
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPointerDown(eventData);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnPointerUp(eventData);
            }
        }

        public void OnRightStickPress(BaseEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnRightStickPress(eventData);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnDrag(eventData);
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (_menuContext != null)
            {
                _menuContext.OnScroll(eventData);
            }
        }

        public void OnMainGamepadChanged(InputDevice oldDevice, InputDevice newDevice)
        {
            // Receives IInputManager.MainDeviceChangedEvent after SetupCallbacks; forwards to the
            // overridable _OnMainGamepadChanged.
            _OnMainGamepadChanged(oldDevice, newDevice);
        }

        public void DisableInteractionWithSelectable(Selectable selectable)
        {
            if (selectable != null)
            {
                // The selectable is switched off before the selection checks, so a focused one is
                // moved away right after it stops being interactable.
                selectable.interactable = false;
                // Each player has its own event system, so every player's selection is checked;
                // only a player currently on this selectable is moved.
                foreach (KeyValuePair<PlayerInput, EventSystem> playerEventSystem in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
                {
                    EventSystem eventSystem = playerEventSystem.Value;
                    GameObject currentSelectable = eventSystem.currentSelectedGameObject;
                    // While the handler itself is not interactable, selection is left in place
                    // even if it sits on the disabled selectable.
                    if (IsInteractable && currentSelectable != null && currentSelectable == selectable.gameObject)
                    {
                        SetCurrentSelectable(eventSystem, GetFirstSelectable());
                    }
                }
            }
        }

        /// <summary>
        /// We don't support going back to a previous current selectable so it's useess to save it. We just need to reset it when enabling interaction
        /// again to the first selectable since we jumped to another one during the interaction disabling.
        /// </summary>
        /// <param name="selectable"></param>
        public void EnableInteractionWithSelectable(Selectable selectable)
        {
            if (selectable != null)
            {
                // Selection is not moved back here; after disabling, it stays wherever
                // DisableInteractionWithSelectable put it.
                selectable.interactable = true;
            }
        }

        public static bool IsNotNullAndSelectable(in Selectable selectable)
        {
            // True only for a live selectable that has a navigation mode, is active in the
            // hierarchy and reports interactable; selectables whose navigation was set to None by
            // SetSelectablesNavigation therefore fail this check.
            return selectable != null && selectable.Equals(null) == false && selectable.navigation.mode != Navigation.Mode.None
                && selectable.gameObject.activeInHierarchy && selectable.IsInteractable();
        }

        protected virtual void OnDestroy()
        {
            // Unsubscribes from device changes, tells the context this handler is gone, then drops
            // references so later forwarding calls find no context.
            _TearDownInternalCallbacks();

            if (_menuContext != null)
            {
                _menuContext.OnHandlerDestroyed(this);
            }

            _menuContext = null;
            _defaultSelectable = null;
            _interactableChangedEvent = null;
            _canvasGroup = null;
            if (_selectableStateList != null)
            {
                _selectableStateList.Clear();
                _selectableStateList = null;
            }
        }

        protected virtual void Awake()
        {
            // Cached early because the IsInteractable getter reads the group without fetching it.
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        protected virtual void Start() { }

        protected virtual void Update() { }

        protected virtual void OnEnable() { }

        protected virtual void OnDisable()
        {
            // OnEnable does not resubscribe, so after a disable/enable cycle SetupCallbacks has to
            // be called again to receive device changes.
            TearDownCallbacks();
        }

        protected void _SetupInternalCallbacks()
        {
            // Assumes an input manager exists, whereas teardown below checks HasInstance first.
            IInputManager.Instance.MainDeviceChangedEvent += OnMainGamepadChanged;
        }

        protected void _TearDownInternalCallbacks()
        {
            if (IInputManager.HasInstance)
            {
                IInputManager.Instance.MainDeviceChangedEvent -= OnMainGamepadChanged;
            }
        }

        /// <summary>
        /// Does nothing under cyclic menu navigation. Disabling records each child selectable,
        /// including inactive ones, that is not already saved and has a mode other than None, then
        /// sets its mode to None. Enabling restores saved modes for children still found and then
        /// empties the list. Example: a button with Automatic navigation is saved as (button,
        /// Automatic), set to None, and later set back to Automatic. A second disable does not
        /// overwrite the saved mode because the button is already listed.
        /// </summary>
        private void SetSelectablesNavigation(bool enable)
        {
            if (DeviceHelper.IsCyclicMenuNavigation())
            {
                return;
            }

            Selectable[] selectableArray = gameObject.GetComponentsInChildren<Selectable>(true);
            int selectableArrayLength = selectableArray.Length;
            Selectable currentSelectable = null;

            if (!enable)
            {
                for (int i = 0; i < selectableArrayLength; i++)
                {
                    currentSelectable = selectableArray[i];
                    // Skipping already-listed selectables keeps their first saved mode; saving
                    // None would otherwise make them impossible to restore.
                    if (_selectableStateList.Find((Pair<Selectable, Navigation.Mode> s) => { return s.First == currentSelectable; }) == null)
                    {
                        // Navigation is a struct, so the copy is edited and assigned back for the
                        // change to apply.
                        Navigation nav = currentSelectable.navigation;

                        if (nav.mode != Navigation.Mode.None)
                        {
                            _selectableStateList.Add(new Pair<Selectable, Navigation.Mode>(currentSelectable, nav.mode));
                            nav.mode = Navigation.Mode.None;
                            currentSelectable.navigation = nav;
                        }
                    }
                }
            }
            else
            {
                Pair<Selectable, Navigation.Mode> currentSelectableState = null;
                for (int i = 0; i < selectableArrayLength; i++)
                {
                    currentSelectable = selectableArray[i];
                    currentSelectableState = _selectableStateList.Find(
                        (Pair<Selectable, Navigation.Mode> s) =>
                        {
                            return s.First == currentSelectable;
                        });
                    if (currentSelectableState != null)
                    {
                        Navigation nav = currentSelectable.navigation;
                        nav.mode = currentSelectableState.Second;
                        currentSelectable.navigation = nav;
                    }
                }

                // Entries for selectables no longer under this object are discarded here and never
                // restored.
                _selectableStateList.Clear();
            }
        }

        protected virtual void _OnFocusEnter()
        {
            // Focus always starts as interactable; with a main device present, _OnGamepadConnected
            // may switch it off again.
            IsInteractable = true;

            if (IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                _OnGamepadConnected(IInputManager.Instance.MainDevice);
            }
        }

        protected virtual void _OnFocusExit()
        {
            // Without a main device, losing focus leaves the handler interactable.
            if (IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                IsInteractable = false;
            }
        }

        protected void SetCanvasGroupAlpha(float alpha)
        {
            // A handler without a CanvasGroup ignores alpha changes.
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = alpha;
            }
        }

        protected virtual void _OnGamepadConnected(InputDevice connectedDevice)
        {
            // With a gamepad connected, only the handler whose context is the last one in
            // MenuContextManager stays interactable.
            IsInteractable = MenuContextManager.Instance.IsLastContext(_menuContext, false);
        }

        protected virtual void _OnGamepadDisconnected(InputDevice disconnectedDevice)
        {
            // With no gamepad, every handler becomes interactable again regardless of context
            // order.
            IsInteractable = true;
        }

        protected virtual void _OnMainGamepadChanged(InputDevice oldDevice, InputDevice newDevice)
        {
            // Only transitions between no device and some device act here; replacing one gamepad
            // with another changes nothing.
            if (oldDevice == null && newDevice != null)
            {
                _OnGamepadConnected(newDevice);
            }
            else if (newDevice == null && oldDevice != null)
            {
                _OnGamepadDisconnected(oldDevice);
            }
        }
    }
}
