/*
 * Wraps one UI handler as an entry in the menu context stack run by the MenuContextManager
 * singleton, and filters the input events sent to it. The manager drives the lifecycle through
 * OnContextPushed, OnMenuHasFocus, OnMenuLostFocus and OnRemove. These move _state, call the
 * handler's focus and callback hooks, and save or restore the selected GameObject on every
 * player's EventSystem. Most public On... input methods check an ActionFlags or OptionFlags bit
 * and the manager's event preventer, then call a protected virtual _On... hook for subclasses to
 * override. Pop and Remove hand removal back to the manager.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

using Drasario.Common;
using Drasario.Core.Platforms;
using Drasario.Core.Inputs;

using static Drasario.Core.UI.MenuContext;

namespace Drasario.Core.UI
{
	/// <summary>
	/// Handles menu navigation input.
	/// </summary>
	public class MenuContext : IMenuCommandsHandler
	{
		/// <summary>
		/// Equals 4 | 8 = 12, so a context built without explicit flags reacts to back and menu
		/// input only.
		/// </summary>
		public const ActionFlags DEFAULT_FLAGS = ActionFlags.UseBack | ActionFlags.UseMenu;
		public const ActionFlags NO_FLAGS = ActionFlags.None;

		/// <summary>
		/// Bit sets read and written through GetFlagValue and SetFlags; the IsUsing... and Is...
		/// properties are thin views over these two fields.
		/// </summary>
		protected OptionFlags _optionFlags;
		protected ActionFlags _actionFlags;
		/// <summary>
		/// Context that opened this one; it is set in Setup and dropped in Destroy.
		/// </summary>
		protected MenuContext _ownerContext = null;
		protected BaseUIHandler _handler = null;
		/// <summary>
		/// Selection restored when this context is pushed or regains focus, and refreshed from the
		/// current EventSystem when focus is lost.
		/// </summary>
		protected GameObject _lastSelectable = null;
		protected bool _focused = false;
		/// <summary>
		/// Lifecycle stage read by IsFocused, IsPushed, IsRemoved and IsPendingRemove, and tested
		/// by Pop to decide whether to defer removal.
		/// </summary>
		protected EContextState _state = EContextState.None;
		/// <summary>
		/// When true, gaining focus enables the handler's UI and losing focus may disable it, if
		/// the handler is an IMenu.
		/// </summary>
		private bool _enableUIOnlyWhenFocused = false;
		/// <summary>
		/// Reused snapshot of the last pointer-down on this context; OnPointerClick compares the
		/// click against it and ignores clicks with no snapshot.
		/// </summary>
		private PointerEventData _lastPointerEventData = null;

		public BaseUIHandler Handler => _handler;
		public GameObject LastSelectable { get => _lastSelectable; set => _lastSelectable = value; }

		public bool _IsModal { get => GetFlagValue(OptionFlags.Modal); set => SetFlags(OptionFlags.Modal, value); }
		public bool IsGameDriven { get => GetFlagValue(OptionFlags.GameDriven); set => SetFlags(OptionFlags.GameDriven, value); }
		public bool IsUsingTouchNavigation { get => GetFlagValue(OptionFlags.UseTouchNavigation); set => SetFlags(OptionFlags.UseTouchNavigation, value); }
		public bool IsUsingSwipeNavigation { get => GetFlagValue(OptionFlags.UseSwipeNavigation); set => SetFlags(OptionFlags.UseSwipeNavigation, value); }
		public bool IsUsingCursorNavigation { get => GetFlagValue(OptionFlags.UseCursorNavigation); set => SetFlags(OptionFlags.UseCursorNavigation, value); }

		/// <summary>
		/// Reads true if either UseBack or Previous is set, and writes both bits together. With
		/// DEFAULT_FLAGS this reads true, and setting it false clears UseBack and Previous at once.
		/// </summary>
		public bool IsUsingBack { get => GetFlagValue(ActionFlags.UseBack | ActionFlags.Previous); set => SetFlags(ActionFlags.UseBack | ActionFlags.Previous, value); }
		public bool IsUsingMenu { get => GetFlagValue(ActionFlags.UseMenu); set => SetFlags(ActionFlags.UseMenu, value); }
		/// <summary>
		/// Same paired behaviour as IsUsingBack, over UseBackMenu and Close.
		/// </summary>
		public bool IsUsingBackMenu { get => GetFlagValue(ActionFlags.UseBackMenu | ActionFlags.Close); set => SetFlags(ActionFlags.UseBackMenu | ActionFlags.Close, value); }
		public bool IsUsingSubmit { get => GetFlagValue(ActionFlags.UseSubmit); set => SetFlags(ActionFlags.UseSubmit, value); }
		public bool IsUsingInteract { get => GetFlagValue(ActionFlags.UseInteraction); set => SetFlags(ActionFlags.UseInteraction, value); }

		public bool IsUsingPrimaryMove { get => GetFlagValue(ActionFlags.UsePrimaryMove); set => SetFlags(ActionFlags.UsePrimaryMove, value); }
		public bool IsUsingSecondaryMove { get => GetFlagValue(ActionFlags.UseSecondaryMove); set => SetFlags(ActionFlags.UseSecondaryMove, value); }
		public bool IsUsingZoomAxis { get => GetFlagValue(ActionFlags.UseZoom); set => SetFlags(ActionFlags.UseZoom, value); }
		public bool IsUsingTab { get => GetFlagValue(ActionFlags.UseTab); set => SetFlags(ActionFlags.UseTab, value); }
		public bool IsUsingPage { get => GetFlagValue(ActionFlags.UsePage); set => SetFlags(ActionFlags.UsePage, value); }

		public bool IsUsingAlternativeMenu { get => GetFlagValue(ActionFlags.UseAlternativeMenu); set => SetFlags(ActionFlags.UseAlternativeMenu, value); }
		public bool IsUsingAlternativeMenu2 { get => GetFlagValue(ActionFlags.UseAlternativeMenu2); set => SetFlags(ActionFlags.UseAlternativeMenu2, value); }
		public bool IsUsingAlternativeMenu3 { get => GetFlagValue(ActionFlags.UseAlternativeMenu3); set => SetFlags(ActionFlags.UseAlternativeMenu3, value); }
		public bool IsUsingAlternativeMenu4 { get => GetFlagValue(ActionFlags.UseAlternativeMenu4); set => SetFlags(ActionFlags.UseAlternativeMenu4, value); }
		public bool IsUsingAlternativeAxisRight { get => GetFlagValue(ActionFlags.UseAlternativeAxisRight); set => SetFlags(ActionFlags.UseAlternativeAxisRight, value); }
		public bool IsUsingAlternativeAxisLeft { get => GetFlagValue(ActionFlags.UseAlternativeAxisLeft); set => SetFlags(ActionFlags.UseAlternativeAxisLeft, value); }
		public bool IsUsingDirectionRight { get => GetFlagValue(ActionFlags.UseDirectionRight); set => SetFlags(ActionFlags.UseDirectionRight, value); }
		public bool IsUsingDirectionLeft { get => GetFlagValue(ActionFlags.UseDirectionLeft); set => SetFlags(ActionFlags.UseDirectionLeft, value); }
		public bool IsUsingDirectionUp { get => GetFlagValue(ActionFlags.UseDirectionUp); set => SetFlags(ActionFlags.UseDirectionUp, value); }
		public bool IsUsingDirectionDown { get => GetFlagValue(ActionFlags.UseDirectionDown); set => SetFlags(ActionFlags.UseDirectionDown, value); }

		public bool IsUsingAlternativeMenuHoldReady { get => GetFlagValue(ActionFlags.UseAlternativeMenuHoldReady); set => SetFlags(ActionFlags.UseAlternativeMenuHoldReady, value); }
		public bool IsUsingAlternativeMenu2HoldReady { get => GetFlagValue(ActionFlags.UseAlternativeMenu2HoldReady); set => SetFlags(ActionFlags.UseAlternativeMenu2HoldReady, value); }
		public bool IsUsingSubmitHoldReady { get => GetFlagValue(ActionFlags.UseSubmitHoldReady); set => SetFlags(ActionFlags.UseSubmitHoldReady, value); }
		public bool IsUsingSubmitLongHoldReady { get => GetFlagValue(ActionFlags.UseSubmitLongHoldReady); set => SetFlags(ActionFlags.UseSubmitLongHoldReady, value); }
		public bool IsUsingCancelHoldReady { get => GetFlagValue(ActionFlags.UseCancelHoldReady); set => SetFlags(ActionFlags.UseCancelHoldReady, value); }
		public bool IsUsingLeftStickPress { get => GetFlagValue(ActionFlags.UseLeftStickPress); set => SetFlags(ActionFlags.UseLeftStickPress, value); }
		public bool IsUsingRightStickPress { get => GetFlagValue(ActionFlags.UseRightStickPress); set => SetFlags(ActionFlags.UseRightStickPress, value); }

		public bool IsUsingPointerDown { get => GetFlagValue(ActionFlags.UsePointerDown); set => SetFlags(ActionFlags.UsePointerDown, value); }
		public bool IsUsingPointerUp { get => GetFlagValue(ActionFlags.UsePointerUp); set => SetFlags(ActionFlags.UsePointerUp, value); }
		public bool IsUsingPointerClick { get => GetFlagValue(ActionFlags.UsePointerClick); set => SetFlags(ActionFlags.UsePointerClick, value); }
		public bool IsUsingPointerDrag { get => GetFlagValue(ActionFlags.UsePointerDrag); set => SetFlags(ActionFlags.UsePointerDrag, value); }
		public bool IsUsingScroll { get => GetFlagValue(ActionFlags.UseScroll); set => SetFlags(ActionFlags.UseScroll, value); }

		public MenuContext OwnerContext => _ownerContext;
		public bool IsRemoved => _state == EContextState.Removed;
		public bool IsPendingRemove => _state == EContextState.PendingRemove;
		public bool IsFocused => _state == EContextState.MenuFocused;
		public bool IsPushed => _state == EContextState.ContextPushed;

		public MenuContextManager MenuContextManager => MenuContextManager.Instance;

		public bool EnableUIOnlyWhenFocused { get => _enableUIOnlyWhenFocused; set => _enableUIOnlyWhenFocused = value; }


		/// <summary>
		/// Flags are stored before Setup runs, so they are already in place when SetUpHandler
		/// claims the handler.
		/// </summary>
		public MenuContext(BaseUIHandler handler, MenuContext ownerContext = null, ActionFlags actionFlags = DEFAULT_FLAGS, OptionFlags optionFlags = OptionFlags.None)
		{
			_actionFlags = actionFlags;
			_optionFlags = optionFlags;
			Setup(handler, ownerContext);
		}

		public void Setup(BaseUIHandler handler, MenuContext ownerContext = null)
		{
			SetUpHandler(handler);
			_ownerContext = ownerContext;
		}

		/// <summary>
		/// Marks the context as pushed and, when a handler is attached, runs its focus-enter hook,
		/// restores selection on every player's EventSystem, then registers the handler's
		/// callbacks.
		/// </summary>
		public virtual void OnContextPushed()
		{
			_state = EContextState.ContextPushed;

			if (_handler != null)
			{
				_handler.OnFocusEnter();

				// SetupSelectionState writes _lastSelectable on each pass. With two players, the
				// first pass falls back to GetFirstSelectable when nothing is remembered, and the
				// second reuses that object if it is still active.
				foreach (KeyValuePair<PlayerInput, EventSystem> kvp in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
				{
					EventSystem eventSystem = kvp.Value;
					SetupSelectionState(eventSystem);
				}

				_handler.SetupCallbacks();
			}
		}

		/// <summary>
		/// Tears down callbacks before the focus-exit hook. It also clears the handler's
		/// back-reference, so a later SetUpHandler on the same handler sees no previous owner.
		/// </summary>
		public virtual void OnRemove()
		{
			_state = EContextState.Removed;

			if (_handler != null)
			{
				_handler.TearDownCallbacks();
				_handler.OnFocusExit();

				_handler.MenuContext = null;
			}

			_focused = false;
		}

		/// <summary>
		/// Enables the UI before the handler's focus-enter hook runs. Then, like OnContextPushed,
		/// it restores selection for every player and registers callbacks.
		/// </summary>
		public virtual void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
		{
			_state = EContextState.MenuFocused;

			if (_enableUIOnlyWhenFocused)
			{
				// The cast yields null for a null handler or one that is not an IMenu, so either
				// case skips EnableUI.
				if (Handler as IMenu != null)
				{
					((IMenu)Handler).EnableUI(true);
				}
			}

			if (_handler != null)
			{
				_handler.OnFocusEnter();

				foreach (KeyValuePair<PlayerInput, EventSystem> kvp in DrasarioPlayerInputManager.Instance.PlayerEventSystemMap)
				{
					EventSystem eventSystem = kvp.Value;
					SetupSelectionState(eventSystem);
				}

				_handler.SetupCallbacks();
			}

			_focused = true;
		}

		/// <summary>
		/// Mirrors OnMenuHasFocus in reverse: the UI may be disabled, handler callbacks are
		/// removed, and the selection is saved before the focus-exit hook runs.
		/// </summary>
		public virtual void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
		{
			if (_enableUIOnlyWhenFocused && _handler != null)
			{
				// Subclasses can override AllowDisableUIOnLostFocus to keep the UI visible for
				// particular focus changes; the base version always allows it.
				if (AllowDisableUIOnLostFocus(focusInfos))
				{
					if (Handler as IMenu != null)
					{
						((IMenu)Handler).EnableUI(false);
					}
				}
			}

			_state = EContextState.MenuUnfocused;

			if (_handler != null)
			{
				_handler.TearDownHandlerCallbacks();

				// Saved before OnFocusExit, so the stored object is whatever was selected while
				// the menu still had focus.
				SaveSelectionState();
				_handler.OnFocusExit();
			}
			_focused = false;
		}

		protected virtual bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
		{
			return true;
		}

		/// <summary>
		/// Selects a caller-chosen object on one EventSystem and remembers it, bypassing the
		/// last-or-first choice made in SetupSelectionState. Does nothing when there is no current
		/// EventSystem or no handler.
		/// </summary>
		public virtual void ForceSelectionState(EventSystem eventSystem, GameObject selection)
		{
			if (EventSystem.current == null || _handler == null)
			{
				return;
			}

			_lastSelectable = selection;

			eventSystem.firstSelectedGameObject = selection;
			eventSystem.SetSelectedGameObject(selection);

			(eventSystem.currentInputModule as InputSystemCustomUIInputModule)?.TrySetCurrentSelectable(selection, eventSystem);
		}

		/// <summary>
		/// Chooses _lastSelectable if it is still active in the hierarchy, otherwise the handler's
		/// first selectable, and applies it as both first and current selection. A null eventSystem
		/// still updates _lastSelectable.
		/// </summary>
		public virtual void SetupSelectionState(EventSystem eventSystem)
		{
			if (_handler != null)
			{
				GameObject selectable = _lastSelectable != null && _lastSelectable.activeInHierarchy ? _lastSelectable : _handler.GetFirstSelectable();

				if (eventSystem != null)
				{
					eventSystem.firstSelectedGameObject = selectable;
					eventSystem.SetSelectedGameObject(selectable);

					(eventSystem.currentInputModule as InputSystemCustomUIInputModule)?.TrySetCurrentSelectable(selectable, eventSystem);
				}

				_lastSelectable = selectable;
			}
		}

		/// <summary>
		/// Records the selection only while this context is the last one in the manager; otherwise
		/// the earlier remembered object is kept.
		/// </summary>
		public virtual void SaveSelectionState()
		{
			if (IsLastContext() && EventSystem.current != null)
			{
				_lastSelectable = EventSystem.current.currentSelectedGameObject;
			}
		}

		/// <summary>
		/// Drops references only. Unlike OnRemove, it does not run handler hooks or clear the
		/// handler's back-reference.
		/// </summary>
		public virtual void Destroy()
		{
			_ownerContext = null;
			_handler = null;

			_lastSelectable = null;
			_lastPointerEventData = null;
		}

		public virtual void OnClear() { }

		public virtual void LateUpdate()
		{

		}

		/// <summary>
		/// Base contexts report no interactable context; subclasses may return one.
		/// </summary>
		public virtual MenuContext GetInteractableContext()
		{
			return null;
		}

		public virtual void OnSlide() { }
		public virtual void OnPinchOut() { }
		public virtual void OnTap(Vector2 position) { }

		//------------------------- Internal Update ------------------------ 

		protected virtual void SetUpHandler(BaseUIHandler handler)
		{
			// A handler belongs to one context at a time. If another context owns it, that context
			// is popped, then its handler reference is cleared so its later OnRemove skips handler
			// work, and this context takes ownership.
			_handler = handler;

			if (_handler != null)
			{
				if (_handler.MenuContext != null && _handler.MenuContext != this)
				{
					MenuContext previousMenuContext = _handler.MenuContext;
					previousMenuContext.Pop();
					previousMenuContext._handler = null;

					Drasario.Common.Logger.Log(GetType().Name, "Replaced \"" + previousMenuContext + "\" by \"" + this + "\"", _handler);
				}

				_handler.MenuContext = this;
			}
		}

		//------------------------- On Navigation ------------------------ 

		public void OnCancel(BaseEventData eventData)
		{
			// Gated by the manager's CanBack rather than the IsUsingBack flag, so the manager
			// decides whether back is allowed here.
			if (MenuContextManager.Instance.CanBack(this) && CanUseHandlerEvent())
			{
				_OnCancel(eventData);
			}
		}

		/// <summary>
		/// Pops this context first and only then notifies the manager of the cancel.
		/// </summary>
		protected virtual void _OnCancel(BaseEventData eventData)
		{
			Pop();
			MenuContextManager.Instance._NotifyOnCancel(this);
		}

		public void OnSubmit(BaseEventData eventData)
		{
			if (MenuContextManager.Instance.CanSubmit(this) && CanUseHandlerEvent())
			{
				_OnSubmit(eventData);
			}
		}

		protected virtual void _OnSubmit(BaseEventData eventData)
		{
			MenuContextManager.Instance._NotifyOnSubmit(this);
		}

		public void OnInteract(BaseEventData eventData)
		{
			if (IsUsingInteract && CanUseHandlerEvent())
			{
				_OnInteract(eventData);
			}
		}

		protected virtual void _OnInteract(BaseEventData eventData)
		{
		}

		public void OnMenu(BaseEventData eventData)
		{
			// Modal contexts ignore the menu button even when UseMenu is set.
			if (!_IsModal && IsUsingMenu && CanUseHandlerEvent())
			{
				_OnMenu(eventData);
			}
		}

		protected virtual void _OnMenu(BaseEventData eventData)
		{
			// The menu button only switches context branch on devices that DeviceHelper reports as
			// using cyclic menu navigation; elsewhere the base hook does nothing.
			if (DeviceHelper.IsCyclicMenuNavigation())
			{
				MenuContextManager.Instance.SwitchContextBranch();
			}
		}

		public void OnBackMenu(BaseEventData eventData)
		{
			if (!_IsModal && IsUsingBackMenu && CanUseHandlerEvent())
			{
				_OnBackMenu(eventData);
			}
		}

		/// <summary>
		/// Back-menu is treated as a cancel, so it must pass both the UseBackMenu check and the
		/// CanBack check inside OnCancel.
		/// </summary>
		protected virtual void _OnBackMenu(BaseEventData eventData)
		{
			OnCancel(eventData);
		}

		//---

		public void OnPrimaryMove(AxisEventData eventData)
		{
			if (!_IsModal && IsUsingPrimaryMove && CanUseHandlerEvent())
			{
				_OnPrimaryMove(eventData);
			}
		}

		protected virtual void _OnPrimaryMove(AxisEventData eventData) { }

		//---

		public void OnSecondaryMove(AxisEventData eventData)
		{
			if (!_IsModal && IsUsingSecondaryMove && CanUseHandlerEvent())
			{
				_OnSecondaryMove(eventData);
			}
		}

		protected virtual void _OnSecondaryMove(AxisEventData eventData) { }

		//---

		public void OnPrimaryMoveStop(AxisEventData eventData)
		{
			// Stop events skip CanUseHandlerEvent, so a subclass is told a move ended even while
			// the preventer is holding events back.
			if (!_IsModal && IsUsingPrimaryMove)
			{
				_OnPrimaryMoveStop(eventData);
			}
		}

		protected virtual void _OnPrimaryMoveStop(AxisEventData eventData) { }

		//---

		public void OnSecondaryMoveStop(AxisEventData eventData)
		{
			if (!_IsModal && IsUsingSecondaryMove)
			{
				_OnSecondaryMoveStop(eventData);
			}
		}

		protected virtual void _OnSecondaryMoveStop(AxisEventData eventData) { }

		//---

		public void OnZoom(AxisEventData eventData)
		{
			if (!_IsModal && IsUsingZoomAxis && CanUseHandlerEvent())
			{
				_OnZoom(eventData);
			}
		}

		protected virtual void _OnZoom(AxisEventData eventData) { }

		//---

		public void OnPagePrevious(BaseEventData eventData)
		{
			// Page and tab previous/next are not blocked by the modal flag, unlike the move, zoom
			// and tab-move inputs.
			if (IsUsingPage && CanUseHandlerEvent())
			{
				_OnPagePrevious(eventData);
			}
		}

		public virtual void _OnPagePrevious(BaseEventData eventData) { }

		//---

		public void OnPageNext(BaseEventData eventData)
		{
			if (IsUsingPage && CanUseHandlerEvent())
			{
				_OnPageNext(eventData);
			}
		}

		public virtual void _OnPageNext(BaseEventData eventData) { }

		//---

		public void OnTabPrevious(BaseEventData eventData)
		{
			if (IsUsingTab && CanUseHandlerEvent())
			{
				_OnTabPrevious(eventData);
			}
		}

		protected virtual void _OnTabPrevious(BaseEventData eventData) { }

		//---

		public void OnTabNext(BaseEventData eventData)
		{
			if (IsUsingTab && CanUseHandlerEvent())
			{
				_OnTabNext(eventData);
			}
		}

		protected virtual void _OnTabNext(BaseEventData eventData) { }

		//---

		public void OnTabMove(AxisEventData eventData)
		{
			if (!_IsModal && IsUsingTab && CanUseHandlerEvent())
			{
				_OnTabMove(eventData);
			}
		}

		protected virtual void _OnTabMove(AxisEventData eventData) { }

		//---------------------- Inputs ---------------------

		public void OnEscape(BaseEventData eventData)
		{
			// Escape applies no flag check of its own and goes straight to OnCancel, where CanBack
			// and the preventer still apply.
			_OnEscape(eventData);
		}

		protected virtual void _OnEscape(BaseEventData eventData)
		{
			OnCancel(eventData);
		}

		//---

		public void OnAlternativeMenu(BaseEventData eventData)
		{
			if (IsUsingAlternativeMenu && CanUseHandlerEvent())
			{
				_OnAlternativeMenu(eventData);
			}
		}

		protected virtual void _OnAlternativeMenu(BaseEventData eventData) { }

		public void OnAlternativeMenu2(BaseEventData eventData)
		{
			if (IsUsingAlternativeMenu2 && CanUseHandlerEvent())
			{
				_OnAlternativeMenu2(eventData);
			}
		}

		protected virtual void _OnAlternativeMenu2(BaseEventData eventData) { }

		public void OnAlternativeMenu3(BaseEventData eventData)
		{
			if (IsUsingAlternativeMenu3 && CanUseHandlerEvent())
			{
				_OnAlternativeMenu3(eventData);
			}
		}

		protected virtual void _OnAlternativeMenu3(BaseEventData eventData) { }

		public void OnAlternativeMenu4(BaseEventData eventData)
		{
			if (IsUsingAlternativeMenu4 && CanUseHandlerEvent())
			{
				_OnAlternativeMenu4(eventData);
			}
		}

		protected virtual void _OnAlternativeMenu4(BaseEventData eventData) { }

		public void OnAlternativeAxisRight(BaseEventData eventData)
		{
			if (IsUsingAlternativeAxisRight && CanUseHandlerEvent())
			{
				_OnAlternativeAxisRight(eventData);
			}
		}

		protected virtual void _OnAlternativeAxisRight(BaseEventData eventData) { }

		public void OnAlternativeAxisLeft(BaseEventData eventData)
		{
			if (IsUsingAlternativeAxisLeft && CanUseHandlerEvent())
			{
				_OnAlternativeAxisLeft(eventData);
			}
		}

		protected virtual void _OnAlternativeAxisLeft(BaseEventData eventData) { }

		public void OnDirectionRight(BaseEventData eventData)
		{
			if (IsUsingDirectionRight && CanUseHandlerEvent())
			{
				_OnDirectionRight(eventData);
			}
		}

		protected virtual void _OnDirectionRight(BaseEventData eventData) { }

		public void OnDirectionLeft(BaseEventData eventData)
		{
			if (IsUsingDirectionLeft && CanUseHandlerEvent())
			{
				_OnDirectionLeft(eventData);
			}
		}

		protected virtual void _OnDirectionLeft(BaseEventData eventData) { }

		public void OnDirectionUp(BaseEventData eventData)
		{
			if (IsUsingDirectionUp && CanUseHandlerEvent())
			{
				_OnDirectionUp(eventData);
			}
		}

		protected virtual void _OnDirectionUp(BaseEventData eventData) { }

		public void OnDirectionDown(BaseEventData eventData)
		{
			if (IsUsingDirectionDown && CanUseHandlerEvent())
			{
				_OnDirectionDown(eventData);
			}
		}

		protected virtual void _OnDirectionDown(BaseEventData eventData) { }

		public void OnDebugMenu(BaseEventData eventData)
		{
			// No flag or preventer check, so the debug hook is reached whenever this method is
			// called.
			_OnDebugMenu(eventData);
		}

		protected virtual void _OnDebugMenu(BaseEventData eventData) { }

		//---

		private bool CanUseHandlerEvent()
		{
			MenuContextManager manager = GetManager();
			return manager != null && manager.HandlerEventPreventer != null && manager.HandlerEventPreventer.IsEmpty();
		}

		public void OnAlternativeMenuHoldReady(HoldEventData eventData)
		{
			if (IsUsingAlternativeMenuHoldReady && CanUseHandlerEvent())
			{
				_OnAlternativeMenuHoldReady(eventData);
			}
		}

		protected virtual void _OnAlternativeMenuHoldReady(HoldEventData eventData) { }

		public void OnAlternativeMenu2HoldReady(HoldEventData eventData)
		{
			if (IsUsingAlternativeMenu2HoldReady && CanUseHandlerEvent())
			{
				_OnAlternativeMenu2HoldReady(eventData);
			}
		}

		protected virtual void _OnAlternativeMenu2HoldReady(HoldEventData eventData) { }

		public void OnSubmitHoldReady(HoldEventData eventData)
		{
			if (IsUsingSubmitHoldReady && CanUseHandlerEvent())
			{
				_OnSubmitHoldReady(eventData);
			}
		}

		protected virtual void _OnSubmitHoldReady(HoldEventData eventData) { }

		public void OnSubmitLongHoldReady(HoldEventData eventData)
		{
			if (IsUsingSubmitLongHoldReady && CanUseHandlerEvent())
			{
				_OnSubmitLongHoldReady(eventData);
			}
		}

		protected virtual void _OnSubmitLongHoldReady(HoldEventData eventData) { }

		public void OnCancelHoldReady(HoldEventData eventData)
		{
			if (IsUsingCancelHoldReady && CanUseHandlerEvent())
			{
				_OnCancelHoldReady(eventData);
			}
		}

		protected virtual void _OnCancelHoldReady(HoldEventData eventData) { }

		public void OnLeftStickPress(BaseEventData eventData)
		{
			if (IsUsingLeftStickPress && CanUseHandlerEvent())
			{
				_OnLeftStickPress(eventData);
			}
		}

		protected virtual void _OnLeftStickPress(BaseEventData eventData) { }

		public void OnRightStickPress(BaseEventData eventData)
		{
			if (IsUsingRightStickPress && CanUseHandlerEvent())
			{
				_OnRightStickPress(eventData);
			}
		}

		protected virtual void _OnRightStickPress(BaseEventData eventData) { }

		//---

		public void OnPointerDown(PointerEventData eventData)
		{
			// Pointer input only reaches the last context in the manager, so a context under
			// another one ignores touches and clicks.
			if (!IsLastContext())
			{
				return;
			}

			if (_lastPointerEventData == null)
			{
				// Created lazily on the first pointer-down and then overwritten field by field, so
				// a single instance serves every later press.
				_lastPointerEventData = new PointerEventData(EventSystem.current);
			}

			_lastPointerEventData.eligibleForClick = eventData.eligibleForClick;
			_lastPointerEventData.displayIndex = eventData.displayIndex;
			_lastPointerEventData.pointerId = eventData.pointerId;
			_lastPointerEventData.position = eventData.position;
			_lastPointerEventData.delta = eventData.delta;
			_lastPointerEventData.pressPosition = eventData.pressPosition;
			// The stored time comes from Time.unscaledTime, not from the incoming event, so
			// time-scale changes do not affect it.
			_lastPointerEventData.clickTime = Time.unscaledTime;
			_lastPointerEventData.clickCount = eventData.clickCount;
			_lastPointerEventData.scrollDelta = eventData.scrollDelta;
			_lastPointerEventData.useDragThreshold = eventData.useDragThreshold;
			_lastPointerEventData.dragging = eventData.dragging;
			_lastPointerEventData.button = eventData.button;
			_lastPointerEventData.pressure = eventData.pressure;
			_lastPointerEventData.tangentialPressure = eventData.tangentialPressure;
			_lastPointerEventData.altitudeAngle = eventData.altitudeAngle;
			_lastPointerEventData.azimuthAngle = eventData.azimuthAngle;
			_lastPointerEventData.twist = eventData.twist;
			_lastPointerEventData.tilt = eventData.tilt;
			_lastPointerEventData.penStatus = eventData.penStatus;
			_lastPointerEventData.radius = eventData.radius;
			_lastPointerEventData.radiusVariance = eventData.radiusVariance;

			if (IsUsingPointerClick && CanUseHandlerEvent())
			{
				_OnPointerDown(eventData);
			}
		}

		protected void _OnPointerDown(PointerEventData eventData)
		{
			if (IsUsingPointerDown && CanUseHandlerEvent())
			{
				_OnPointerClick(eventData);
			}
		}

		public void OnPointerUp(PointerEventData eventData)
		{
			if (!IsLastContext())
			{
				return;
			}

			if (IsUsingPointerClick && CanUseHandlerEvent())
			{
				_OnPointerUp(eventData);
			}
		}

		protected void _OnPointerUp(PointerEventData eventData)
		{
			if (IsUsingPointerUp && CanUseHandlerEvent())
			{
				_OnPointerClick(eventData);
			}
		}

		public void OnPointerClick(PointerEventData eventData)
		{
			if (!IsLastContext())
			{
				return;
			}

			if (_lastPointerEventData == null)
			{
				return;
			}

			// A click is ignored if it used a different button from the recorded press or moved
			// too far. For example, a press at (0,0) released at (30,40) is 50 units away, which
			// is not above 50f and passes; a release at (31,40) is dropped.
			if (eventData.button != _lastPointerEventData.button ||
				Vector2.Distance(eventData.pressPosition, eventData.position) > 50f ||
				eventData.clickTime - _lastPointerEventData.clickTime > InputSystem.settings.defaultButtonPressPoint)
			{
				return;
			}

			if (IsUsingPointerClick && CanUseHandlerEvent())
			{
				_OnPointerClick(eventData);
			}
		}

		protected virtual void _OnPointerClick(PointerEventData eventData) { }

		public void OnDrag(PointerEventData eventData)
		{
			if (!IsLastContext())
			{
				return;
			}

			if (IsUsingPointerDrag && CanUseHandlerEvent())
			{
				_OnDrag(eventData);
			}
		}

		protected virtual void _OnDrag(PointerEventData eventData) { }

		public void OnScroll(PointerEventData eventData)
		{
			if (!IsLastContext())
			{
				return;
			}

			if (IsUsingScroll && CanUseHandlerEvent())
			{
				_OnScroll(eventData);
			}
		}

		protected virtual void _OnScroll(PointerEventData eventData) { }

		/* EVENT HANDLER UTILITY FUNCTION */

		public virtual bool Pop()
		{
			// Without a manager nothing is removed and false is returned.
			MenuContextManager manager = GetManager();
			if (manager != null)
			{
				// Normal case: this is the top context, so the manager pops it.
				if (manager.IsLastContext(this, false))
				{
					manager.PopCurrentContext(false);
					return true;
				}
				else if (manager.HasModalMenuContextSet && !_IsModal && manager.IsLastNonModalContext(this))
				{
					manager.RemoveContext(this);
					return true;
				}
				else if (_state == EContextState.MenuUnfocused)
				{
					_state = EContextState.PendingRemove;
				}
			}

			return false;
		}

		/// <summary>
		/// Unlike Pop, this asks the manager to remove the context wherever it sits in the stack.
		/// </summary>
		public virtual bool Remove()
		{
			MenuContextManager manager = GetManager();
			if (manager != null)
			{
				manager.RemoveContext(this);
				return true;
			}

			return false;
		}

		public virtual void OnHandlerDestroyed(BaseUIHandler handler) { }

		/// <summary>
		/// Return if context has a visible back button
		/// </summary>
		public virtual bool ShouldShowBackButton()
		{
			// The back button is shown exactly when the manager would accept a cancel from this
			// context.
			return GetManager().CanBack(this);
		}

		/// <summary>
		/// Return if context can use an exit to home button
		/// </summary>
		public virtual bool AllowExitToHome()
		{
			return false;
		}

		protected bool IsLastContext()
		{
			return MenuContextManager.Instance.IsLastContext(this, false);
		}

		protected bool IsFirstContext()
		{
			return MenuContextManager.Instance.IsFirstContext(this);
		}

		protected void SetFlags(ActionFlags flagsToSet, bool value)
		{
			// Sets or clears every bit in the mask. For example, with flags 12 (UseBack |
			// UseMenu), SetFlags(UseMenu, false) gives 12 & ~8 = 4.
			_actionFlags = value ? _actionFlags | flagsToSet : _actionFlags & ~flagsToSet;
		}

		protected void SetFlags(OptionFlags flagsToSet, bool value)
		{
			_optionFlags = value ? _optionFlags | flagsToSet : _optionFlags & ~flagsToSet;
		}

		protected bool GetFlagValue(ActionFlags flagToGet)
		{
			// True if any bit of the mask is set, which is how the paired masks in IsUsingBack and
			// IsUsingBackMenu read.
			return (_actionFlags & flagToGet) != 0;
		}

		protected bool GetFlagValue(OptionFlags flagToGet)
		{
			return (_optionFlags & flagToGet) != 0;
		}

		public bool IsHandlerInteractable()
		{
			return _handler != null && _handler.IsInteractable;
		}

		/// <summary>
		/// Returns null instead of creating the singleton, so callers such as Pop and
		/// CanUseHandlerEvent can handle a missing manager.
		/// </summary>
		private MenuContextManager GetManager()
		{
			if (MenuContextManager.HasInstance)
			{
				return MenuContextManager.Instance;
			}

			return null;
		}

		/// <summary>
		/// Flag bits for the inputs a context reacts to, on a long: the input bits fill 0 to 31 and
		/// the behaviour bits follow from 32. All (~0) equals -1. GetFlagValue tests against zero
		/// rather than greater than zero, so every bit, the sign bit included, reads correctly.
		/// </summary>
		[System.Flags]
		public enum ActionFlags : long
		{
			None = 0,
			UseSubmit = 1 << 0,
			UseInteraction = 1 << 1,
			UseBack = 1 << 2,
			UseMenu = 1 << 3,
			UseBackMenu = 1 << 4,
			UsePrimaryMove = 1 << 5,
			UseSecondaryMove = 1 << 6,
			UseZoom = 1 << 7,
			UseTab = 1 << 8,
			UsePage = 1 << 9,
			UseAlternativeMenu = 1 << 10,
			UseAlternativeMenu2 = 1 << 11,
			UseAlternativeMenu3 = 1 << 12,
			UseAlternativeMenu4 = 1 << 13,
			UseAlternativeAxisRight = 1 << 14,
			UseAlternativeAxisLeft = 1 << 15,
			UseDirectionRight = 1 << 16,
			UseDirectionLeft = 1 << 17,
			UseDirectionUp = 1 << 18,
			UseDirectionDown = 1 << 19,
			UseAlternativeMenuHoldReady = 1 << 20,
			UseAlternativeMenu2HoldReady = 1 << 21,
			UseSubmitHoldReady = 1 << 22,
			UseSubmitLongHoldReady = 1 << 23,
			UseCancelHoldReady = 1 << 24,
			UseLeftStickPress = 1 << 25,
			UseRightStickPress = 1 << 26,
			UsePointerDown = 1 << 27,
			UsePointerUp = 1 << 28,
			UsePointerClick = 1 << 29,
			UsePointerDrag = 1 << 30,
			UseScroll = 1L << 31,
			IsInteractable = 1L << 32,
			CanEnableDisableUIOnLostEnteredFocus = 1L << 33,
			Input = 1L << 34,
			EnterExit = 1L << 35,
			Navigation = 1L << 36,
			Validation = 1L << 37,
			IsUsingNextAction = 1L << 38,
			DisableUIOnLostFocus = 1L << 39,
			ChangeFocusToOwnerOnUIDisabled = 1L << 40,
			Previous = 1L << 41,
			Close = 1L << 42,
			NonInputDistinctCloseRequest = 1L << 43,
			All = ~0,
		}

		/// <summary>
		/// Stages set by the lifecycle methods: ContextPushed by OnContextPushed, MenuFocused and
		/// MenuUnfocused by the focus methods, Removed by OnRemove, and PendingRemove by Pop.
		/// </summary>
		public enum EContextState
		{
			None = 0,
			ContextPushed = 1,
			MenuFocused = 2,
			MenuUnfocused = 3,
			Removed = 4,
			PendingRemove = 5,
		}

		/// <summary>
		/// Behaviour options kept apart from ActionFlags in an int-based set. Modal gates most move
		/// and menu input, and the others are exposed only through their properties.
		/// </summary>
		[System.Flags]
		public enum OptionFlags
		{
			None = 0,
			Modal = 1 << 0,
			GameDriven = 1 << 1,
			UseTouchNavigation = 1 << 2,
			UseSwipeNavigation = 1 << 3,
			UseCursorNavigation = 1 << 4,
		}
	}
}
