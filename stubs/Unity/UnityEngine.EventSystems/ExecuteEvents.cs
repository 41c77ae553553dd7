// Stand-in for Unity's UI package (UnityEngine.EventSystems.ExecuteEvents): not the engine; sends an event to
// the handler components of a GameObject (or of the first of its ancestors that handles it).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (!(data is T)) throw new ArgumentException($"Invalid type: {data.GetType()} passed to event expecting {typeof(T)}");
            return data as T;
        }

        static readonly EventFunction<IPointerEnterHandler> s_PointerEnterHandler = (h, d) => h.OnPointerEnter(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IPointerExitHandler> s_PointerExitHandler = (h, d) => h.OnPointerExit(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IPointerDownHandler> s_PointerDownHandler = (h, d) => h.OnPointerDown(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IPointerUpHandler> s_PointerUpHandler = (h, d) => h.OnPointerUp(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IPointerClickHandler> s_PointerClickHandler = (h, d) => h.OnPointerClick(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IInitializePotentialDragHandler> s_InitializePotentialDragHandler = (h, d) => h.OnInitializePotentialDrag(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IBeginDragHandler> s_BeginDragHandler = (h, d) => h.OnBeginDrag(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IDragHandler> s_DragHandler = (h, d) => h.OnDrag(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IEndDragHandler> s_EndDragHandler = (h, d) => h.OnEndDrag(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IDropHandler> s_DropHandler = (h, d) => h.OnDrop(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IScrollHandler> s_ScrollHandler = (h, d) => h.OnScroll(ValidateEventData<PointerEventData>(d));
        static readonly EventFunction<IUpdateSelectedHandler> s_UpdateSelectedHandler = (h, d) => h.OnUpdateSelected(d);
        static readonly EventFunction<ISelectHandler> s_SelectHandler = (h, d) => h.OnSelect(d);
        static readonly EventFunction<IDeselectHandler> s_DeselectHandler = (h, d) => h.OnDeselect(d);
        static readonly EventFunction<IMoveHandler> s_MoveHandler = (h, d) => h.OnMove(ValidateEventData<AxisEventData>(d));
        static readonly EventFunction<ISubmitHandler> s_SubmitHandler = (h, d) => h.OnSubmit(d);
        static readonly EventFunction<ICancelHandler> s_CancelHandler = (h, d) => h.OnCancel(d);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler => s_PointerEnterHandler;
        public static EventFunction<IPointerExitHandler> pointerExitHandler => s_PointerExitHandler;
        public static EventFunction<IPointerDownHandler> pointerDownHandler => s_PointerDownHandler;
        public static EventFunction<IPointerUpHandler> pointerUpHandler => s_PointerUpHandler;
        public static EventFunction<IPointerClickHandler> pointerClickHandler => s_PointerClickHandler;
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag => s_InitializePotentialDragHandler;
        public static EventFunction<IBeginDragHandler> beginDragHandler => s_BeginDragHandler;
        public static EventFunction<IDragHandler> dragHandler => s_DragHandler;
        public static EventFunction<IEndDragHandler> endDragHandler => s_EndDragHandler;
        public static EventFunction<IDropHandler> dropHandler => s_DropHandler;
        public static EventFunction<IScrollHandler> scrollHandler => s_ScrollHandler;
        public static EventFunction<IUpdateSelectedHandler> updateSelectedHandler => s_UpdateSelectedHandler;
        public static EventFunction<ISelectHandler> selectHandler => s_SelectHandler;
        public static EventFunction<IDeselectHandler> deselectHandler => s_DeselectHandler;
        public static EventFunction<IMoveHandler> moveHandler => s_MoveHandler;
        public static EventFunction<ISubmitHandler> submitHandler => s_SubmitHandler;
        public static EventFunction<ICancelHandler> cancelHandler => s_CancelHandler;

        // The components of the object that are enabled handlers of T.
        static void GetEventList<T>(GameObject go, List<IEventSystemHandler> results) where T : IEventSystemHandler
        {
            results.Clear();
            if (go == null || !go.activeInHierarchy) return;
            var components = new List<Component>();
            go.GetComponents(components);
            for (int i = 0; i < components.Count; i++)
            {
                Component c = components[i];
                if (!(c is T)) continue;
                if (c is Behaviour b && !b.isActiveAndEnabled) continue;
                results.Add((IEventSystemHandler)c);
            }
        }

        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = new List<IEventSystemHandler>();
            GetEventList<T>(target, handlers);
            for (int i = 0; i < handlers.Count; i++)
            {
                T arg;
                // A failed cast is logged here as the bare exception, while Unity logs a new
                // exception that names the expected and received types and wraps the original.
                try { arg = (T)handlers[i]; }
                catch (Exception e) { Debug.LogException(e); continue; }
                try { functor(arg, eventData); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handlers.Count > 0;
        }

        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
            {
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            }
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler
        {
            var handlers = new List<IEventSystemHandler>();
            GetEventList<T>(go, handlers);
            return handlers.Count > 0;
        }

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            if (root == null) return null;
            for (Transform t = root.transform; t != null; t = t.parent)
            {
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            }
            return null;
        }
    }
}
