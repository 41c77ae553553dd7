/*
 * Delivers UI input to handler objects. The UI property hands out a UIActions struct that holds
 * only a reference back to the wrapper, so every copy reaches the same actions and the same
 * handler list. AddCallbacks records a handler in that list and binds each of its methods to the
 * started, performed and canceled events of the matching action. RemoveCallbacks and SetCallbacks
 * consult the list to decide which handlers to unbind. Callbacks arrive only while the UI map is
 * enabled. The vehicle profile interfaces declare the driving callbacks a handler implements per
 * gamepad profile.
 */
using System;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Inputs
{
    public partial class @GCU3InputActions : IInputActionCollection2, IDisposable
    {
        public partial struct UIActions
        {
            /// <summary>
            /// Detaches one handler object from every UI action. Each action has three events
            /// (started, performed, canceled), and the same method is bound to all three. Any of
            /// them left attached would keep calling the object after it was meant to be gone. A
            /// handler that never subscribed is harmless here, because removing a delegate that is
            /// not in an event's invocation list does nothing in C#. When a member is added to
            /// IUIActions, it needs a matching block of three removals here, or that action will
            /// keep firing into released objects.
            /// </summary>
            private void UnregisterCallbacks(IUIActions instance)
            {
                // The order of removals does not matter. Each line only touches its own action's
                // events. Every action follows the same started/performed/canceled triple so the
                // handler sees the whole phase sequence.
                MoveDigital.started -= instance.OnMoveDigital;
                // Each removal builds a fresh delegate from the method group. It still finds the
                // delegate added earlier, because two delegates compare equal when they share
                // target and method.
                MoveDigital.performed -= instance.OnMoveDigital;
                // If one delegate sat in an event twice, a single -= would remove only its last
                // occurrence. AddCallbacks refuses an instance it already lists, so through these
                // methods each event holds at most one delegate per handler.
                MoveDigital.canceled -= instance.OnMoveDigital;
                // Removals go through the UIActions properties, which read the wrapper's fields at
                // this moment. If a field pointed at a different action than when AddCallbacks
                // ran, the delegate would be sought on the new action and stay on the old one. The
                // action order matches AddCallbacks, so the two lists can be compared line by
                // line.
                PrimaryDirection.started -= instance.OnPrimaryDirection;
                PrimaryDirection.performed -= instance.OnPrimaryDirection;
                PrimaryDirection.canceled -= instance.OnPrimaryDirection;
                SecondaryDirection.started -= instance.OnSecondaryDirection;
                SecondaryDirection.performed -= instance.OnSecondaryDirection;
                SecondaryDirection.canceled -= instance.OnSecondaryDirection;
                DPadDirection.started -= instance.OnDPadDirection;
                DPadDirection.performed -= instance.OnDPadDirection;
                DPadDirection.canceled -= instance.OnDPadDirection;
                Submit.started -= instance.OnSubmit;
                Submit.performed -= instance.OnSubmit;
                Submit.canceled -= instance.OnSubmit;
                SubmitHold.started -= instance.OnSubmitHold;
                SubmitHold.performed -= instance.OnSubmitHold;
                SubmitHold.canceled -= instance.OnSubmitHold;
                SubmitLongHold.started -= instance.OnSubmitLongHold;
                SubmitLongHold.performed -= instance.OnSubmitLongHold;
                SubmitLongHold.canceled -= instance.OnSubmitLongHold;
                Cancel.started -= instance.OnCancel;
                Cancel.performed -= instance.OnCancel;
                Cancel.canceled -= instance.OnCancel;
                CancelHold.started -= instance.OnCancelHold;
                CancelHold.performed -= instance.OnCancelHold;
                CancelHold.canceled -= instance.OnCancelHold;
                Resume.started -= instance.OnResume;
                Resume.performed -= instance.OnResume;
                Resume.canceled -= instance.OnResume;
                Pause.started -= instance.OnPause;
                Pause.performed -= instance.OnPause;
                Pause.canceled -= instance.OnPause;
                Menu.started -= instance.OnMenu;
                Menu.performed -= instance.OnMenu;
                Menu.canceled -= instance.OnMenu;
                BackMenu.started -= instance.OnBackMenu;
                BackMenu.performed -= instance.OnBackMenu;
                BackMenu.canceled -= instance.OnBackMenu;
                ZoomIn.started -= instance.OnZoomIn;
                ZoomIn.performed -= instance.OnZoomIn;
                ZoomIn.canceled -= instance.OnZoomIn;
                ZoomOut.started -= instance.OnZoomOut;
                ZoomOut.performed -= instance.OnZoomOut;
                ZoomOut.canceled -= instance.OnZoomOut;
                Zoom.started -= instance.OnZoom;
                Zoom.performed -= instance.OnZoom;
                Zoom.canceled -= instance.OnZoom;
                PagePrevious.started -= instance.OnPagePrevious;
                PagePrevious.performed -= instance.OnPagePrevious;
                PagePrevious.canceled -= instance.OnPagePrevious;
                PageNext.started -= instance.OnPageNext;
                PageNext.performed -= instance.OnPageNext;
                PageNext.canceled -= instance.OnPageNext;
                TabPrevious.started -= instance.OnTabPrevious;
                TabPrevious.performed -= instance.OnTabPrevious;
                TabPrevious.canceled -= instance.OnTabPrevious;
                TabNext.started -= instance.OnTabNext;
                TabNext.performed -= instance.OnTabNext;
                TabNext.canceled -= instance.OnTabNext;
                AlternativeMenu.started -= instance.OnAlternativeMenu;
                AlternativeMenu.performed -= instance.OnAlternativeMenu;
                AlternativeMenu.canceled -= instance.OnAlternativeMenu;
                AlternativeMenuHold.started -= instance.OnAlternativeMenuHold;
                AlternativeMenuHold.performed -= instance.OnAlternativeMenuHold;
                AlternativeMenuHold.canceled -= instance.OnAlternativeMenuHold;
                AlternativeMenu2.started -= instance.OnAlternativeMenu2;
                AlternativeMenu2.performed -= instance.OnAlternativeMenu2;
                AlternativeMenu2.canceled -= instance.OnAlternativeMenu2;
                AlternativeMenu2Hold.started -= instance.OnAlternativeMenu2Hold;
                AlternativeMenu2Hold.performed -= instance.OnAlternativeMenu2Hold;
                AlternativeMenu2Hold.canceled -= instance.OnAlternativeMenu2Hold;
                AlternativeMenu3.started -= instance.OnAlternativeMenu3;
                AlternativeMenu3.performed -= instance.OnAlternativeMenu3;
                AlternativeMenu3.canceled -= instance.OnAlternativeMenu3;
                AlternativeMenu4.started -= instance.OnAlternativeMenu4;
                AlternativeMenu4.performed -= instance.OnAlternativeMenu4;
                AlternativeMenu4.canceled -= instance.OnAlternativeMenu4;
                RightStickPress.started -= instance.OnRightStickPress;
                RightStickPress.performed -= instance.OnRightStickPress;
                RightStickPress.canceled -= instance.OnRightStickPress;
                LeftStickPress.started -= instance.OnLeftStickPress;
                LeftStickPress.performed -= instance.OnLeftStickPress;
                LeftStickPress.canceled -= instance.OnLeftStickPress;
                // These actions are detached like any other; their names are used as they stand.
                NOREBINDABLE.started -= instance.OnNOREBINDABLE;
                NOREBINDABLE.performed -= instance.OnNOREBINDABLE;
                NOREBINDABLE.canceled -= instance.OnNOREBINDABLE;
                DebugMenu.started -= instance.OnDebugMenu;
                DebugMenu.performed -= instance.OnDebugMenu;
                DebugMenu.canceled -= instance.OnDebugMenu;
                AnyKey.started -= instance.OnAnyKey;
                AnyKey.performed -= instance.OnAnyKey;
                AnyKey.canceled -= instance.OnAnyKey;
                UNUSED.started -= instance.OnUNUSED;
                UNUSED.performed -= instance.OnUNUSED;
                UNUSED.canceled -= instance.OnUNUSED;
                TabMove.started -= instance.OnTabMove;
                TabMove.performed -= instance.OnTabMove;
                TabMove.canceled -= instance.OnTabMove;
                Interact.started -= instance.OnInteract;
                Interact.performed -= instance.OnInteract;
                Interact.canceled -= instance.OnInteract;
                AlternativeAxisLeft.started -= instance.OnAlternativeAxisLeft;
                AlternativeAxisLeft.performed -= instance.OnAlternativeAxisLeft;
                AlternativeAxisLeft.canceled -= instance.OnAlternativeAxisLeft;
                AlternativeAxisRight.started -= instance.OnAlternativeAxisRight;
                AlternativeAxisRight.performed -= instance.OnAlternativeAxisRight;
                AlternativeAxisRight.canceled -= instance.OnAlternativeAxisRight;
                RewindBackward.started -= instance.OnRewindBackward;
                RewindBackward.performed -= instance.OnRewindBackward;
                RewindBackward.canceled -= instance.OnRewindBackward;
                RewindForward.started -= instance.OnRewindForward;
                RewindForward.performed -= instance.OnRewindForward;
                RewindForward.canceled -= instance.OnRewindForward;
                // Every bound delegate references the handler. Until these removals run, the
                // action events keep the handler object reachable, and the garbage collector
                // cannot reclaim it.
                PointerMove.started -= instance.OnPointerMove;
                PointerMove.performed -= instance.OnPointerMove;
                PointerMove.canceled -= instance.OnPointerMove;
                Point.started -= instance.OnPoint;
                Point.performed -= instance.OnPoint;
                Point.canceled -= instance.OnPoint;
                RightClick.started -= instance.OnRightClick;
                RightClick.performed -= instance.OnRightClick;
                RightClick.canceled -= instance.OnRightClick;
                Click.started -= instance.OnClick;
                Click.performed -= instance.OnClick;
                Click.canceled -= instance.OnClick;
                ScrollWheel.started -= instance.OnScrollWheel;
                ScrollWheel.performed -= instance.OnScrollWheel;
                // After this last block, no event of any UI action refers to this handler.
                // Subscriptions do not depend on whether the map is enabled, so this holds for an
                // enabled map and a disabled one alike.
                ScrollWheel.canceled -= instance.OnScrollWheel;
                MiddleClick.started -= instance.OnMiddleClick;
                MiddleClick.performed -= instance.OnMiddleClick;
                MiddleClick.canceled -= instance.OnMiddleClick;
            }

            /// <summary>
            /// Removes one handler object. The events are only touched when the registry really
            /// held the instance. Calling this twice, or for an object that was never added, leaves
            /// the registry and the events unchanged. The registry entry is dropped before the
            /// events are cleared. A handler that fires in between still runs once but is already
            /// gone from the registry.
            /// </summary>
            public void RemoveCallbacks(IUIActions instance)
            {
                // The return value of Remove is the guard. A false result means the instance was
                // not registered, so nothing is unregistered.
                if (m_Wrapper.m_UIActionsCallbackInterfaces.Remove(instance))
                    UnregisterCallbacks(instance);
            }

            /// <summary>
            /// Replaces every registered handler with the single given instance. Afterwards only
            /// that instance receives UI action callbacks. Earlier handlers get nothing more, even
            /// if they were added more than once or by other code.
            /// </summary>
            public void SetCallbacks(IUIActions instance)
            {
                // Unregistering must happen while the registry still lists the old instances.
                // Clearing first would lose the references needed to remove their delegates, and
                // they would stay subscribed to the action events.
                foreach (var item in m_Wrapper.m_UIActionsCallbackInterfaces)
                    UnregisterCallbacks(item);
                // The clear comes after the loop, not inside it. Changing the collection while a
                // foreach walks it would break the enumeration.
                m_Wrapper.m_UIActionsCallbackInterfaces.Clear();
                // The new instance is registered only after the registry is empty. Passing an
                // instance that was already registered therefore ends with exactly one
                // subscription, not two.
                AddCallbacks(instance);
            }
        }
        /// <summary>
        /// Contract for an object that handles UI actions. Each method receives the started,
        /// performed and canceled callbacks of its action. To tell them apart, an implementation
        /// must inspect the context it is given, for example its phase. A method that ignores the
        /// phase will act three times for one press-and-release.
        /// </summary>
        public interface IUIActions
        {
            /// <summary>
            /// Every method here is bound by name in the registration code. Renaming or removing
            /// one requires the same change in the subscribe and unsubscribe lists.
            /// </summary>
            void OnMoveDigital(InputAction.CallbackContext context);
            /// <summary>
            /// CallbackContext is a struct handed over per call and describes the action at that
            /// moment. Values such as ReadValue results or the phase should be taken inside the
            /// callback, not kept for later.
            /// </summary>
            void OnPrimaryDirection(InputAction.CallbackContext context);
            void OnSecondaryDirection(InputAction.CallbackContext context);
            void OnDPadDirection(InputAction.CallbackContext context);
            /// <summary>
            /// OnSubmit, OnSubmitHold and OnSubmitLongHold come from three separate actions.
            /// Whether one press reaches more than one of them depends on their bindings and
            /// interactions, not on this interface.
            /// </summary>
            void OnSubmit(InputAction.CallbackContext context);
            /// <summary>
            /// A hold arrives through its own method rather than as another phase of OnSubmit. An
            /// implementation tells a plain submit from a hold by which method is called.
            /// </summary>
            void OnSubmitHold(InputAction.CallbackContext context);
            void OnSubmitLongHold(InputAction.CallbackContext context);
            void OnCancel(InputAction.CallbackContext context);
            void OnCancelHold(InputAction.CallbackContext context);
            void OnResume(InputAction.CallbackContext context);
            void OnPause(InputAction.CallbackContext context);
            void OnMenu(InputAction.CallbackContext context);
            void OnBackMenu(InputAction.CallbackContext context);
            void OnZoomIn(InputAction.CallbackContext context);
            void OnZoomOut(InputAction.CallbackContext context);
            void OnZoom(InputAction.CallbackContext context);
            void OnPagePrevious(InputAction.CallbackContext context);
            void OnPageNext(InputAction.CallbackContext context);
            void OnTabPrevious(InputAction.CallbackContext context);
            void OnTabNext(InputAction.CallbackContext context);
            /// <summary>
            /// The numbered AlternativeMenu callbacks are separate members, and only the first two
            /// have Hold variants here.
            /// </summary>
            void OnAlternativeMenu(InputAction.CallbackContext context);
            void OnAlternativeMenuHold(InputAction.CallbackContext context);
            void OnAlternativeMenu2(InputAction.CallbackContext context);
            void OnAlternativeMenu2Hold(InputAction.CallbackContext context);
            void OnAlternativeMenu3(InputAction.CallbackContext context);
            void OnAlternativeMenu4(InputAction.CallbackContext context);
            void OnRightStickPress(InputAction.CallbackContext context);
            void OnLeftStickPress(InputAction.CallbackContext context);
            /// <summary>
            /// OnNOREBINDABLE, OnUNUSED and OnDebugMenu are members like the rest, so every
            /// implementation must define them, even with empty bodies.
            /// </summary>
            void OnNOREBINDABLE(InputAction.CallbackContext context);
            void OnDebugMenu(InputAction.CallbackContext context);
            void OnAnyKey(InputAction.CallbackContext context);
            void OnUNUSED(InputAction.CallbackContext context);
            void OnTabMove(InputAction.CallbackContext context);
            void OnInteract(InputAction.CallbackContext context);
            void OnAlternativeAxisLeft(InputAction.CallbackContext context);
            /// <summary>
            /// OnRewindBackward and OnRewindForward are separate members, so each direction arrives
            /// through its own method with its own phases.
            /// </summary>
            void OnAlternativeAxisRight(InputAction.CallbackContext context);
            void OnRewindBackward(InputAction.CallbackContext context);
            void OnRewindForward(InputAction.CallbackContext context);
            void OnPointerMove(InputAction.CallbackContext context);
            void OnPoint(InputAction.CallbackContext context);
            void OnRightClick(InputAction.CallbackContext context);
            void OnClick(InputAction.CallbackContext context);
            void OnScrollWheel(InputAction.CallbackContext context);
            /// <summary>
            /// A class implementing IUIActions must define every method above. Adding one here
            /// therefore stops each existing implementation from compiling until it gains that
            /// method too.
            /// </summary>
            void OnMiddleClick(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Handler contract for the first gamepad driving profile. It declares the same fourteen
        /// callbacks as the other profile interfaces. Like the UI contract, each callback may be
        /// reached from more than one action phase, and the context shows which.
        /// </summary>
        public interface IVehicleGamepadProfile_1Actions
        {
            /// <summary>
            /// Accelerate, Brake and Steering are passed as callback contexts like the button
            /// actions. Any value is read from the context by the implementation.
            /// </summary>
            void OnAccelerate(InputAction.CallbackContext context);
            /// <summary>
            /// Accelerate and Brake are separate callbacks, so a handler receives them
            /// independently and may see both in progress at the same time.
            /// </summary>
            void OnBrake(InputAction.CallbackContext context);
            /// <summary>
            /// A handler for this profile must define every member listed here, including ones it
            /// ignores, such as camera or radio callbacks it has no use for.
            /// </summary>
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            /// <summary>
            /// OnStartEngine is declared apart from OnStopEngine. Both are required of every
            /// implementation, and the interface sets no order between them.
            /// </summary>
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Same member set as the first profile, but a separate type. A class can implement several
        /// profiles at once, and one public method with a given name then satisfies all of them. To
        /// react differently per profile, it needs explicit interface implementations.
        /// </summary>
        public interface IVehicleGamepadProfile_2Actions
        {
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Same member set as the other profiles. Keep all profile interfaces in step when a
        /// driving action is added, or the profiles will diverge in what a handler must implement.
        /// </summary>
        public interface IVehicleGamepadProfile_3Actions
        {
            /// <summary>
            /// This profile repeats the member order of the first two exactly, so a line-by-line
            /// comparison of the profile interfaces shows any difference at once.
            /// </summary>
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Same member set as the other profiles.
        /// </summary>
        public interface IVehicleGamepadProfile_4Actions
        {
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Same member set as the other profiles.
        /// </summary>
        public interface IVehicleGamepadProfile_5Actions
        {
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }
        /// <summary>
        /// Same member set as the numbered profiles, kept as its own type under the joycon name.
        /// </summary>
        public interface IVehicleGamepadProfile_joyconActions
        {
            /// <summary>
            /// Any difference from the numbered profiles lies outside these signatures, since the
            /// declared callbacks are identical.
            /// </summary>
            void OnAccelerate(InputAction.CallbackContext context);
            void OnBrake(InputAction.CallbackContext context);
            void OnSteering(InputAction.CallbackContext context);
            void OnHandbrake(InputAction.CallbackContext context);
            void OnShiftDown(InputAction.CallbackContext context);
            void OnShiftUp(InputAction.CallbackContext context);
            void OnChangeCamera(InputAction.CallbackContext context);
            void OnStopEngine(InputAction.CallbackContext context);
            void OnOrbitalCamera(InputAction.CallbackContext context);
            void OnCockpitCamera(InputAction.CallbackContext context);
            void OnRadioPrevious(InputAction.CallbackContext context);
            void OnRadioNext(InputAction.CallbackContext context);
            void OnStartEngine(InputAction.CallbackContext context);
            void OnRearCamera(InputAction.CallbackContext context);
        }

        /// <summary>
        /// The handler registry, reached by every UIActions copy through the same wrapper. Contains
        /// and Remove match entries with the handler's Equals, which is reference identity unless
        /// the handler type overrides it. In the shown code, AddCallbacks, RemoveCallbacks and
        /// SetCallbacks are what change this list.
        /// </summary>
        private readonly System.Collections.Generic.List<IUIActions> m_UIActionsCallbackInterfaces = new System.Collections.Generic.List<IUIActions>();
        public partial struct UIActions
        {
            /// <summary>
            /// A default(UIActions) leaves this null, so any of its properties or methods would
            /// throw NullReferenceException. Instances from the UI property always carry the
            /// wrapper.
            /// </summary>
            private @GCU3InputActions m_Wrapper;
            /// <summary>
            /// Storing the wrapper reference is all the constructor does, so building a new
            /// UIActions on every access costs little.
            /// </summary>
            public UIActions(@GCU3InputActions wrapper) { m_Wrapper = wrapper; }
            /// <summary>
            /// Each property reads the wrapper's field on every access, so it returns whichever
            /// action the wrapper holds at that moment.
            /// </summary>
            public InputAction @MoveDigital => m_Wrapper.m_UI_MoveDigital;
            public InputAction @PrimaryDirection => m_Wrapper.m_UI_PrimaryDirection;
            public InputAction @SecondaryDirection => m_Wrapper.m_UI_SecondaryDirection;
            public InputAction @DPadDirection => m_Wrapper.m_UI_DPadDirection;
            public InputAction @Submit => m_Wrapper.m_UI_Submit;
            public InputAction @SubmitHold => m_Wrapper.m_UI_SubmitHold;
            public InputAction @SubmitLongHold => m_Wrapper.m_UI_SubmitLongHold;
            public InputAction @Cancel => m_Wrapper.m_UI_Cancel;
            public InputAction @CancelHold => m_Wrapper.m_UI_CancelHold;
            public InputAction @Resume => m_Wrapper.m_UI_Resume;
            public InputAction @Pause => m_Wrapper.m_UI_Pause;
            public InputAction @Menu => m_Wrapper.m_UI_Menu;
            public InputAction @BackMenu => m_Wrapper.m_UI_BackMenu;
            public InputAction @ZoomIn => m_Wrapper.m_UI_ZoomIn;
            public InputAction @ZoomOut => m_Wrapper.m_UI_ZoomOut;
            public InputAction @Zoom => m_Wrapper.m_UI_Zoom;
            public InputAction @PagePrevious => m_Wrapper.m_UI_PagePrevious;
            public InputAction @PageNext => m_Wrapper.m_UI_PageNext;
            public InputAction @TabPrevious => m_Wrapper.m_UI_TabPrevious;
            public InputAction @TabNext => m_Wrapper.m_UI_TabNext;
            public InputAction @AlternativeMenu => m_Wrapper.m_UI_AlternativeMenu;
            public InputAction @AlternativeMenuHold => m_Wrapper.m_UI_AlternativeMenuHold;
            public InputAction @AlternativeMenu2 => m_Wrapper.m_UI_AlternativeMenu2;
            public InputAction @AlternativeMenu2Hold => m_Wrapper.m_UI_AlternativeMenu2Hold;
            public InputAction @AlternativeMenu3 => m_Wrapper.m_UI_AlternativeMenu3;
            public InputAction @AlternativeMenu4 => m_Wrapper.m_UI_AlternativeMenu4;
            public InputAction @RightStickPress => m_Wrapper.m_UI_RightStickPress;
            public InputAction @LeftStickPress => m_Wrapper.m_UI_LeftStickPress;
            public InputAction @NOREBINDABLE => m_Wrapper.m_UI_NOREBINDABLE;
            public InputAction @DebugMenu => m_Wrapper.m_UI_DebugMenu;
            public InputAction @AnyKey => m_Wrapper.m_UI_AnyKey;
            public InputAction @UNUSED => m_Wrapper.m_UI_UNUSED;
            public InputAction @TabMove => m_Wrapper.m_UI_TabMove;
            public InputAction @Interact => m_Wrapper.m_UI_Interact;
            public InputAction @AlternativeAxisLeft => m_Wrapper.m_UI_AlternativeAxisLeft;
            public InputAction @AlternativeAxisRight => m_Wrapper.m_UI_AlternativeAxisRight;
            public InputAction @RewindBackward => m_Wrapper.m_UI_RewindBackward;
            public InputAction @RewindForward => m_Wrapper.m_UI_RewindForward;
            public InputAction @PointerMove => m_Wrapper.m_UI_PointerMove;
            public InputAction @Point => m_Wrapper.m_UI_Point;
            public InputAction @RightClick => m_Wrapper.m_UI_RightClick;
            public InputAction @Click => m_Wrapper.m_UI_Click;
            public InputAction @ScrollWheel => m_Wrapper.m_UI_ScrollWheel;
            public InputAction @MiddleClick => m_Wrapper.m_UI_MiddleClick;
            /// <summary>
            /// Returns the wrapper's UI map. Enable, Disable, enabled and the implicit conversion
            /// all go through this call.
            /// </summary>
            public InputActionMap Get() { return m_Wrapper.m_UI; }
            /// <summary>
            /// Enabling the map enables all of its actions together. Registering callbacks neither
            /// needs nor causes this, and handlers receive nothing while the map is disabled.
            /// </summary>
            public void Enable() { Get().Enable(); }
            /// <summary>
            /// Disabling stops new callbacks without removing any. Registered handlers stay in the
            /// list and start receiving callbacks again when the map is re-enabled.
            /// </summary>
            public void Disable() { Get().Disable(); }
            /// <summary>
            /// Lower case to mirror InputActionMap.enabled. It reports the map's state, not whether
            /// any handler is registered.
            /// </summary>
            public bool enabled => Get().enabled;
            /// <summary>
            /// Lets a UIActions be passed wherever an InputActionMap is expected, and each
            /// conversion calls Get again.
            /// </summary>
            public static implicit operator InputActionMap(UIActions set) { return set.Get(); }
            public void AddCallbacks(IUIActions instance)
            {
                // A null handler, or one already in the registry, returns at once without
                // subscribing anything. For example, calling AddCallbacks twice with the same
                // object leaves Submit.performed holding one delegate for it, not two.
                if (instance == null || m_Wrapper.m_UIActionsCallbackInterfaces.Contains(instance)) return;
                // The handler is recorded before its delegates are attached. RemoveCallbacks
                // relies on this entry to undo the subscriptions, and SetCallbacks walks it to
                // unbind old handlers.
                m_Wrapper.m_UIActionsCallbackInterfaces.Add(instance);
                // Method group conversion creates one delegate per line. The three delegates on an
                // action are separate objects that compare equal, which is what lets
                // UnregisterCallbacks remove them.
                @MoveDigital.started += instance.OnMoveDigital;
                @MoveDigital.performed += instance.OnMoveDigital;
                @MoveDigital.canceled += instance.OnMoveDigital;
                // Every later block binds one IUIActions method to its action's three phase
                // events. The blocks follow the same order as UnregisterCallbacks, so the two
                // lists can be checked against each other.
                @PrimaryDirection.started += instance.OnPrimaryDirection;
                @PrimaryDirection.performed += instance.OnPrimaryDirection;
                @PrimaryDirection.canceled += instance.OnPrimaryDirection;
                @SecondaryDirection.started += instance.OnSecondaryDirection;
                @SecondaryDirection.performed += instance.OnSecondaryDirection;
                @SecondaryDirection.canceled += instance.OnSecondaryDirection;
                @DPadDirection.started += instance.OnDPadDirection;
                @DPadDirection.performed += instance.OnDPadDirection;
                @DPadDirection.canceled += instance.OnDPadDirection;
                @Submit.started += instance.OnSubmit;
                @Submit.performed += instance.OnSubmit;
                @Submit.canceled += instance.OnSubmit;
                @SubmitHold.started += instance.OnSubmitHold;
                @SubmitHold.performed += instance.OnSubmitHold;
                @SubmitHold.canceled += instance.OnSubmitHold;
                @SubmitLongHold.started += instance.OnSubmitLongHold;
                @SubmitLongHold.performed += instance.OnSubmitLongHold;
                @SubmitLongHold.canceled += instance.OnSubmitLongHold;
                @Cancel.started += instance.OnCancel;
                @Cancel.performed += instance.OnCancel;
                @Cancel.canceled += instance.OnCancel;
                @CancelHold.started += instance.OnCancelHold;
                @CancelHold.performed += instance.OnCancelHold;
                @CancelHold.canceled += instance.OnCancelHold;
                @Resume.started += instance.OnResume;
                @Resume.performed += instance.OnResume;
                @Resume.canceled += instance.OnResume;
                @Pause.started += instance.OnPause;
                @Pause.performed += instance.OnPause;
                @Pause.canceled += instance.OnPause;
                @Menu.started += instance.OnMenu;
                @Menu.performed += instance.OnMenu;
                @Menu.canceled += instance.OnMenu;
                @BackMenu.started += instance.OnBackMenu;
                @BackMenu.performed += instance.OnBackMenu;
                @BackMenu.canceled += instance.OnBackMenu;
                @ZoomIn.started += instance.OnZoomIn;
                @ZoomIn.performed += instance.OnZoomIn;
                @ZoomIn.canceled += instance.OnZoomIn;
                @ZoomOut.started += instance.OnZoomOut;
                @ZoomOut.performed += instance.OnZoomOut;
                @ZoomOut.canceled += instance.OnZoomOut;
                @Zoom.started += instance.OnZoom;
                @Zoom.performed += instance.OnZoom;
                @Zoom.canceled += instance.OnZoom;
                @PagePrevious.started += instance.OnPagePrevious;
                @PagePrevious.performed += instance.OnPagePrevious;
                @PagePrevious.canceled += instance.OnPagePrevious;
                @PageNext.started += instance.OnPageNext;
                @PageNext.performed += instance.OnPageNext;
                @PageNext.canceled += instance.OnPageNext;
                @TabPrevious.started += instance.OnTabPrevious;
                @TabPrevious.performed += instance.OnTabPrevious;
                @TabPrevious.canceled += instance.OnTabPrevious;
                @TabNext.started += instance.OnTabNext;
                @TabNext.performed += instance.OnTabNext;
                @TabNext.canceled += instance.OnTabNext;
                @AlternativeMenu.started += instance.OnAlternativeMenu;
                @AlternativeMenu.performed += instance.OnAlternativeMenu;
                @AlternativeMenu.canceled += instance.OnAlternativeMenu;
                @AlternativeMenuHold.started += instance.OnAlternativeMenuHold;
                @AlternativeMenuHold.performed += instance.OnAlternativeMenuHold;
                @AlternativeMenuHold.canceled += instance.OnAlternativeMenuHold;
                @AlternativeMenu2.started += instance.OnAlternativeMenu2;
                @AlternativeMenu2.performed += instance.OnAlternativeMenu2;
                @AlternativeMenu2.canceled += instance.OnAlternativeMenu2;
                @AlternativeMenu2Hold.started += instance.OnAlternativeMenu2Hold;
                @AlternativeMenu2Hold.performed += instance.OnAlternativeMenu2Hold;
                @AlternativeMenu2Hold.canceled += instance.OnAlternativeMenu2Hold;
                @AlternativeMenu3.started += instance.OnAlternativeMenu3;
                @AlternativeMenu3.performed += instance.OnAlternativeMenu3;
                @AlternativeMenu3.canceled += instance.OnAlternativeMenu3;
                @AlternativeMenu4.started += instance.OnAlternativeMenu4;
                @AlternativeMenu4.performed += instance.OnAlternativeMenu4;
                @AlternativeMenu4.canceled += instance.OnAlternativeMenu4;
                @RightStickPress.started += instance.OnRightStickPress;
                @RightStickPress.performed += instance.OnRightStickPress;
                @RightStickPress.canceled += instance.OnRightStickPress;
                @LeftStickPress.started += instance.OnLeftStickPress;
                @LeftStickPress.performed += instance.OnLeftStickPress;
                @LeftStickPress.canceled += instance.OnLeftStickPress;
                // NOREBINDABLE, DebugMenu, AnyKey and UNUSED are bound exactly like the other
                // actions, and the registry treats them no differently.
                @NOREBINDABLE.started += instance.OnNOREBINDABLE;
                @NOREBINDABLE.performed += instance.OnNOREBINDABLE;
                @NOREBINDABLE.canceled += instance.OnNOREBINDABLE;
                @DebugMenu.started += instance.OnDebugMenu;
                @DebugMenu.performed += instance.OnDebugMenu;
                @DebugMenu.canceled += instance.OnDebugMenu;
                @AnyKey.started += instance.OnAnyKey;
                @AnyKey.performed += instance.OnAnyKey;
                @AnyKey.canceled += instance.OnAnyKey;
                @UNUSED.started += instance.OnUNUSED;
                @UNUSED.performed += instance.OnUNUSED;
                @UNUSED.canceled += instance.OnUNUSED;
                @TabMove.started += instance.OnTabMove;
                @TabMove.performed += instance.OnTabMove;
                @TabMove.canceled += instance.OnTabMove;
                @Interact.started += instance.OnInteract;
                @Interact.performed += instance.OnInteract;
                @Interact.canceled += instance.OnInteract;
                @AlternativeAxisLeft.started += instance.OnAlternativeAxisLeft;
                @AlternativeAxisLeft.performed += instance.OnAlternativeAxisLeft;
                @AlternativeAxisLeft.canceled += instance.OnAlternativeAxisLeft;
                @AlternativeAxisRight.started += instance.OnAlternativeAxisRight;
                @AlternativeAxisRight.performed += instance.OnAlternativeAxisRight;
                @AlternativeAxisRight.canceled += instance.OnAlternativeAxisRight;
                @RewindBackward.started += instance.OnRewindBackward;
                @RewindBackward.performed += instance.OnRewindBackward;
                @RewindBackward.canceled += instance.OnRewindBackward;
                @RewindForward.started += instance.OnRewindForward;
                @RewindForward.performed += instance.OnRewindForward;
                @RewindForward.canceled += instance.OnRewindForward;
                // Subscriptions go through the properties, so they attach to the actions the
                // wrapper holds now. UnregisterCallbacks later removes from whatever the
                // properties return at that time.
                @PointerMove.started += instance.OnPointerMove;
                @PointerMove.performed += instance.OnPointerMove;
                @PointerMove.canceled += instance.OnPointerMove;
                @Point.started += instance.OnPoint;
                @Point.performed += instance.OnPoint;
                @Point.canceled += instance.OnPoint;
                @RightClick.started += instance.OnRightClick;
                @RightClick.performed += instance.OnRightClick;
                @RightClick.canceled += instance.OnRightClick;
                @Click.started += instance.OnClick;
                @Click.performed += instance.OnClick;
                @Click.canceled += instance.OnClick;
                @ScrollWheel.started += instance.OnScrollWheel;
                @ScrollWheel.performed += instance.OnScrollWheel;
                @ScrollWheel.canceled += instance.OnScrollWheel;
                // After this last block, the handler is wired to all three events of every UI
                // action and receives them whenever the map is enabled.
                @MiddleClick.started += instance.OnMiddleClick;
                @MiddleClick.performed += instance.OnMiddleClick;
                @MiddleClick.canceled += instance.OnMiddleClick;
            }
        }
        /// <summary>
        /// Each read builds a new UIActions around this wrapper. The copies differ only as values,
        /// and all of them share the same actions and the same registry.
        /// </summary>
        public UIActions @UI => new UIActions(this);
    }
}
