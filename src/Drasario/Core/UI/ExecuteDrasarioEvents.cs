/*
 * Supplies cached ExecuteEvents.EventFunction delegates for the project's custom input interfaces,
 * so UI code can dispatch them through Unity's ExecuteEvents in the same way as its built-in
 * events. Each private static readonly field is initialized from the method group Execute, and C#
 * overload resolution binds it to the private overload whose first parameter is that field's
 * handler interface. The public properties only return these fields, so every read yields the same
 * delegate instance. Each overload forwards the event to one interface method, either passing the
 * BaseEventData as is or first narrowing it to AxisEventData or HoldEventData.
 */
using UnityEngine.EventSystems;

namespace Drasario.Core.UI {
    
    public static class ExecuteDrasarioEvents {

        /// <summary>
        /// Binding happens once, at static initialization: the compiler sees
        /// EventFunction&lt;IMenuHandler&gt; and picks Execute(IMenuHandler, BaseEventData), so
        /// this field depends on an overload with a matching first parameter existing.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IMenuHandler> _menuHandler = Execute;
        /// <summary>
        /// Returns the cached field, never a new delegate, so callers can keep it or compare it by
        /// reference.
        /// </summary>
        public static ExecuteEvents.EventFunction<IMenuHandler> menuHandler {
            get {
                return _menuHandler;
            }
        }

        /// <summary>
        /// Passes the event data through unchanged, so any BaseEventData subclass is accepted and
        /// OnBackMenu receives exactly the object the sender gave.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IBackMenuHandler> _backMenuHandler = Execute;

        public static ExecuteEvents.EventFunction<IBackMenuHandler> backMenuHandler {
            get {
                return _backMenuHandler;
            }
        }
        
        /// <summary>
        /// Like menu and back, pause needs no particular event data type; a bare BaseEventData is
        /// enough.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IPauseHandler> _pauseHandler = Execute;

        public static ExecuteEvents.EventFunction<IPauseHandler> pauseHandler {
            get {
                return _pauseHandler;
            }
        }
        
        /// <summary>
        /// Interact also forwards untyped data; a handler needing more than BaseEventData has to
        /// cast it itself.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IInteractHandler> _interactHandler = Execute;

        public static ExecuteEvents.EventFunction<IInteractHandler> interactHandler {
            get {
                return _interactHandler;
            }
        }

        /// <summary>
        /// The space before the closing angle bracket has no effect. Unlike zoomHandler, this
        /// delegate takes plain BaseEventData.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IChangeZoomHandler > _changeZoomHandler = Execute;

        public static ExecuteEvents.EventFunction<IChangeZoomHandler> changeZoomHandler {
            get {
                return _changeZoomHandler;
            }
        }
        
        /// <summary>
        /// Zoom requires AxisEventData: its overload narrows the data before calling OnZoom, so
        /// sending a plain BaseEventData through this delegate throws ArgumentException and OnZoom
        /// never runs.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IZoomHandler> _zoomHandler = Execute;
        
        public static ExecuteEvents.EventFunction<IZoomHandler> zoomHandler {
            get {
                return _zoomHandler;
            }
        }
        
        /// <summary>
        /// Page previous and next carry no axis or hold data; both forward BaseEventData unchanged.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IPagePreviousHandler> _pagePreviousHandler = Execute;
        
        public static ExecuteEvents.EventFunction<IPagePreviousHandler> PagePreviousHandler {
            get {
                return _pagePreviousHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<IPageNextHandler> _pageNextHandler = Execute;

        public static ExecuteEvents.EventFunction<IPageNextHandler> PageNextHandler {
            get {
                return _pageNextHandler;    
            }
        }
        
        /// <summary>
        /// tabMoveHandler needs AxisEventData, while TabPreviousHandler and TabNextHandler accept
        /// any BaseEventData, so a sender must build the matching data type for whichever delegate
        /// it uses.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<ITabMoveHandler> _tabMoveHandler = Execute;

        public static ExecuteEvents.EventFunction<ITabMoveHandler> tabMoveHandler {
            get {
                return _tabMoveHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<ITabPreviousHandler> _tabPreviousHandler = Execute;
        
        public static ExecuteEvents.EventFunction<ITabPreviousHandler> TabPreviousHandler {
            get {
                return _tabPreviousHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<ITabNextHandler> _tabNextHandler = Execute;
        
        public static ExecuteEvents.EventFunction<ITabNextHandler> TabNextHandler {
            get {
                return _tabNextHandler;
            }
        }
        
        /// <summary>
        /// Primary and secondary move, and their stop counterparts, all validate AxisEventData, so
        /// the stop delegates need the same data type as the move ones.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IPrimaryMoveHandler> _primaryMoveHandler = Execute;

        public static ExecuteEvents.EventFunction<IPrimaryMoveHandler> primaryMoveHandler {
            get {
                return _primaryMoveHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<ISecondaryMoveHandler> _secondaryMoveHandler = Execute;

        public static ExecuteEvents.EventFunction<ISecondaryMoveHandler> secondaryMoveHandler {
            get {
                return _secondaryMoveHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IPrimaryMoveStopHandler> _primaryMoveStopHandler = Execute;

        public static ExecuteEvents.EventFunction<IPrimaryMoveStopHandler> primaryMoveStopHandler {
            get {
                return _primaryMoveStopHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<ISecondaryMoveStopHandler> _secondaryMoveStopHandler = Execute;
        
        public static ExecuteEvents.EventFunction<ISecondaryMoveStopHandler> secondaryMoveStopHandler {
            get {
                return _secondaryMoveStopHandler;
            }
        }
        
        /// <summary>
        /// The six submit hold delegates, from here to endSubmitHoldHandler, all require
        /// HoldEventData and throw ArgumentException for any other type, AxisEventData included.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<ISubmitHoldReadyHandler > _submitHoldReadyHandler = Execute;

        public static ExecuteEvents.EventFunction<ISubmitHoldReadyHandler> submitHoldReadyHandler {
            get {
                return _submitHoldReadyHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<ISubmitHoldHandler> _submitHoldHandler = Execute;
        
        public static ExecuteEvents.EventFunction<ISubmitHoldHandler> submitHoldHandler {
            get {
                return _submitHoldHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<ISubmitLongHoldReadyHandler> _submitLongHoldReadyHandler = Execute;
        
        public static ExecuteEvents.EventFunction<ISubmitLongHoldReadyHandler> submitLongHoldReadyHandler {
            get {
                return _submitLongHoldReadyHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<ISubmitLongHoldHandler> _submitLongHoldHandler = Execute;

        public static ExecuteEvents.EventFunction<ISubmitLongHoldHandler> submitLongHoldHandler {
            get {
                return _submitLongHoldHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IBeginSubmitHoldHandler> _beginSubmitHoldHandler = Execute;
        
        public static ExecuteEvents.EventFunction<IBeginSubmitHoldHandler> beginSubmitHoldHandler {
            get {
                return _beginSubmitHoldHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IEndSubmitHoldHandler> _endSubmitHoldHandler = Execute;

        public static ExecuteEvents.EventFunction<IEndSubmitHoldHandler> endSubmitHoldHandler {
            get {
                return _endSubmitHoldHandler;
            }
        }
        
        /// <summary>
        /// The four alternative menu delegates forward BaseEventData unchanged, unlike the
        /// alternative menu hold-ready delegates further down, which require HoldEventData.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IAlternativeMenuHandler> _alternativeMenuHandler = Execute;
        
        public static ExecuteEvents.EventFunction<IAlternativeMenuHandler> alternativeMenuHandler {
            get {
                return _alternativeMenuHandler;
            }
        }

        private static readonly ExecuteEvents.EventFunction<IAlternativeMenu2Handler> _alternativeMenu2Handler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeMenu2Handler> alternativeMenu2Handler {
            get {
                return _alternativeMenu2Handler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IAlternativeMenu3Handler> _alternativeMenu3Handler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeMenu3Handler> alternativeMenu3Handler {
            get {
                return _alternativeMenu3Handler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IAlternativeMenu4Handler> _alternativeMenu4Handler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeMenu4Handler> alternativeMenu4Handler {
            get {
                return _alternativeMenu4Handler;
            }
        }
        
        /// <summary>
        /// The alternative axis right and left delegates pass BaseEventData through without
        /// checking for AxisEventData, unlike primaryMoveHandler and secondaryMoveHandler.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IAlternativeAxisRightHandler> _alternativeAxisRightHandler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeAxisRightHandler> alternativeAxisRightHandler {
            get {
                return _alternativeAxisRightHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IAlternativeAxisLeftHandler> _alternativeAxisLeftHandler = Execute;
        
        public static ExecuteEvents.EventFunction<IAlternativeAxisLeftHandler> alternativeAxisLeftHandler {
            get {
                return _alternativeAxisLeftHandler;
            }
        }

        /// <summary>
        /// There is one delegate per direction and none carries a vector; each forwards
        /// BaseEventData, so the direction is known only from which delegate was used.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IDirectionRightHandler> _directionRightHandler = Execute;

        public static ExecuteEvents.EventFunction<IDirectionRightHandler> directionRightHandler {
            get {
                return _directionRightHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IDirectionLeftHandler> _directionLeftHandler = Execute;

        public static ExecuteEvents.EventFunction<IDirectionLeftHandler> directionLeftHandler {
            get {
                return _directionLeftHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IDirectionUpHandler> _directionUpHandler = Execute;

        public static ExecuteEvents.EventFunction<IDirectionUpHandler> directionUpHandler {
            get {
                return _directionUpHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IDirectionDownHandler> _directionDownHandler = Execute;

        public static ExecuteEvents.EventFunction<IDirectionDownHandler> directionDownHandler {
            get {
                return _directionDownHandler;
            }
        }
        
        /// <summary>
        /// Debug menu dispatch works like the other untyped delegates; nothing in this class limits
        /// when it can be sent.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<IDebugMenuHandler> _debugMenuHandler = Execute;

        public static ExecuteEvents.EventFunction<IDebugMenuHandler> debugMenuHandler {
            get {
                return _debugMenuHandler;
            }
        }

        /// <summary>
        /// Cancel hold ready and the two alternative menu hold-ready delegates are the hold-type
        /// events outside the submit group; all three validate HoldEventData.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<ICancelHoldReadyHandler> _cancelHoldReadyHandler = Execute;

        public static ExecuteEvents.EventFunction<ICancelHoldReadyHandler> CancelHoldReadyHandler {
            get {
                return _cancelHoldReadyHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IAlternativeMenuHoldReadyHandler> _alternativeMenuHoldReadyHandler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeMenuHoldReadyHandler> AlternativeMenuHoldReadyHandler {
            get {
                return _alternativeMenuHoldReadyHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IAlternativeMenu2HoldReadyHandler> _alternativeMenu2HoldReadyHandler = Execute;

        public static ExecuteEvents.EventFunction<IAlternativeMenu2HoldReadyHandler> AlternativeMenu2HoldReadyHandler {
            get {
                return _alternativeMenu2HoldReadyHandler;
            }
        }
        
        /// <summary>
        /// Stick presses forward plain BaseEventData, like the other button-style events.
        /// </summary>
        private static readonly ExecuteEvents.EventFunction<ILeftStickPressHandler> _leftStickPressHandler = Execute;

        public static ExecuteEvents.EventFunction<ILeftStickPressHandler> LeftStickPressHandler {
            get {
                return _leftStickPressHandler;
            }
        }
        
        private static readonly ExecuteEvents.EventFunction<IRightStickPressHandler> _rightStickPressHandler = Execute;

        public static ExecuteEvents.EventFunction<IRightStickPressHandler> RightStickPressHandler {
            get {
                return _rightStickPressHandler;
            }
        }

        /// <summary>
        /// The overloads do no null checks of their own: a null handler throws
        /// NullReferenceException at the call, untyped overloads pass a null eventData straight on,
        /// and typed ones reject null with ArgumentException because ValidateEventData treats null
        /// like a failed cast.
        /// </summary>
        private static void Execute(IMenuHandler handler, BaseEventData eventData) {
            handler.OnMenu(eventData);
        }

        private static void Execute(IBackMenuHandler handler, BaseEventData eventData) {
            handler.OnBackMenu(eventData);
        }

        private static void Execute(IPauseHandler handler, BaseEventData eventData) {
            handler.OnPause(eventData);
        }
        
        private static void Execute(IInteractHandler handler, BaseEventData eventData) {
            handler.OnInteract(eventData);
        }
        
        private static void Execute(IChangeZoomHandler handler, BaseEventData eventData) {
            handler.OnChangeZoom(eventData);
        }
        
        private static void Execute(IZoomHandler handler, BaseEventData eventData) {
            // ValidateEventData<AxisEventData> returns the data cast to AxisEventData, or throws
            // ArgumentException if it is null or of another type.
            handler.OnZoom(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }

        private static void Execute(IPagePreviousHandler handler, BaseEventData eventData) {
            handler.OnPagePrevious(eventData);
        }

        private static void Execute(IPageNextHandler handler, BaseEventData eventData) {
            handler.OnPageNext(eventData);
        }


        /// <summary>
        /// Overloads are matched by parameter type, not by their order here, so the ITabMoveHandler
        /// overload sitting after the move overloads changes nothing.
        /// </summary>
        private static void Execute(ITabPreviousHandler handler, BaseEventData eventData) {
            handler.OnTabPrevious(eventData);
        }

        private static void Execute(ITabNextHandler handler, BaseEventData eventData) {
            handler.OnTabNext(eventData);
        }

        /// <summary>
        /// Move handlers receive AxisEventData directly, so OnPrimaryMove can read fields such as
        /// moveVector without casting.
        /// </summary>
        private static void Execute(IPrimaryMoveHandler handler, BaseEventData eventData) {
            handler.OnPrimaryMove(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }

        private static void Execute(ISecondaryMoveHandler handler, BaseEventData eventData) {
            handler.OnSecondaryMove(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }
        
        /// <summary>
        /// The stop overloads validate the same type as the move ones, so a sender ending a move
        /// must still supply AxisEventData.
        /// </summary>
        private static void Execute(IPrimaryMoveStopHandler handler, BaseEventData eventData) {
            handler.OnPrimaryMoveStop(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }

        private static void Execute(ISecondaryMoveStopHandler handler, BaseEventData eventData) {
            handler.OnSecondaryMoveStop(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }

        /// <summary>
        /// ITabMoveHandler is the only tab interface whose data is validated as AxisEventData;
        /// TabPrevious and TabNext above are not.
        /// </summary>
        private static void Execute(ITabMoveHandler handler, BaseEventData eventData) {
            handler.OnTabMove(ExecuteEvents.ValidateEventData<AxisEventData>(eventData));
        }
        
        /// <summary>
        /// Hold handlers receive HoldEventData directly, so OnSubmitHoldReady can read holdDuration
        /// and longHoldDuration without a cast.
        /// </summary>
        private static void Execute(ISubmitHoldReadyHandler handler, BaseEventData eventData) {
            handler.OnSubmitHoldReady(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(ISubmitHoldHandler handler, BaseEventData eventData) {
            handler.OnSubmitHold(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(ISubmitLongHoldReadyHandler handler, BaseEventData eventData) {
            handler.OnSubmitLongHoldReady(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(ISubmitLongHoldHandler handler, BaseEventData eventData) {
            handler.OnSubmitLongHold(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }

        /// <summary>
        /// Begin and end hold use the same HoldEventData check as the ready and hold callbacks, so
        /// one HoldEventData instance is valid for each of them.
        /// </summary>
        private static void Execute(IBeginSubmitHoldHandler handler, BaseEventData eventData) {
            handler.OnBeginSubmitHold(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(IEndSubmitHoldHandler handler, BaseEventData eventData) {
            handler.OnEndSubmitHold(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(IAlternativeMenuHandler handler, BaseEventData eventData) {
            handler.OnAlternativeMenu(eventData);
        }

        private static void Execute(IAlternativeMenu2Handler handler, BaseEventData eventData) {
            handler.OnAlternativeMenu2(eventData);
        }
        
        private static void Execute(IAlternativeMenu3Handler handler, BaseEventData eventData) {
            handler.OnAlternativeMenu3(eventData);
        }
        
        private static void Execute(IAlternativeMenu4Handler handler, BaseEventData eventData) {
            handler.OnAlternativeMenu4(eventData);
        }
        
        /// <summary>
        /// No ValidateEventData here: OnAlternativeAxisRight receives BaseEventData, and a handler
        /// wanting AxisEventData has to cast it itself.
        /// </summary>
        private static void Execute(IAlternativeAxisRightHandler handler, BaseEventData eventData) {
            handler.OnAlternativeAxisRight(eventData);
        }
        
        private static void Execute(IAlternativeAxisLeftHandler handler, BaseEventData eventData) {
            handler.OnAlternativeAxisLeft(eventData);
        }

        private static void Execute(IDirectionRightHandler handler, BaseEventData eventData) {
            handler.OnDirectionRight(eventData);
        }
        
        private static void Execute(IDirectionLeftHandler handler, BaseEventData eventData) {
            handler.OnDirectionLeft(eventData);
        }
        
        private static void Execute(IDirectionUpHandler handler, BaseEventData eventData) {
            handler.OnDirectionUp(eventData);
        }
        
        private static void Execute(IDirectionDownHandler handler, BaseEventData eventData) {
            handler.OnDirectionDown(eventData);
        }
        
        private static void Execute(IDebugMenuHandler handler, BaseEventData eventData) {
            handler.OnDebugMenu(eventData);
        }
        
        /// <summary>
        /// A cancel sent with plain BaseEventData fails the HoldEventData check here before
        /// OnCancelHoldReady runs.
        /// </summary>
        private static void Execute(ICancelHoldReadyHandler handler, BaseEventData eventData) {
            handler.OnCancelHoldReady(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        private static void Execute(IAlternativeMenuHoldReadyHandler handler, BaseEventData eventData) {
            handler.OnAlternativeMenuHoldReady(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }

        private static void Execute(IAlternativeMenu2HoldReadyHandler handler, BaseEventData eventData) {
            handler.OnAlternativeMenu2HoldReady(ExecuteEvents.ValidateEventData<HoldEventData>(eventData));
        }
        
        /// <summary>
        /// Both stick presses forward the data untouched.
        /// </summary>
        private static void Execute(ILeftStickPressHandler handler, BaseEventData eventData) {
            handler.OnLeftStickPress(eventData);
        }
        
        private static void Execute(IRightStickPressHandler handler, BaseEventData eventData) {
            handler.OnRightStickPress(eventData);
        }
    }
}
