/*
 * Relays Unity EventSystem drag callbacks (begin, drag and end) to C# events, so other components
 * can react to dragging this UI element without implementing the handler interfaces themselves.
 * The required Image gives the element a Graphic that UI raycasts can hit.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [RequireComponent(typeof(Image))]
    public sealed class UIDragHandler : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler
    {
        private bool _isValidDrag;
        private Vector3 _draggedPosition = Vector3.zero;

        private Action<PointerEventData> _onDragBeginEvent;
        private Action<PointerEventData> _onDragEvent;
        private Action<PointerEventData> _onDragEndEvent;

        /// <summary>
        /// Each add accessor removes before adding, so a handler subscribed twice fires once per
        /// callback; removing a handler that was never added does nothing.
        /// </summary>
        public event Action<PointerEventData> OnDragBegin
        {
            add
            {
                this._onDragBeginEvent -= value;
                this._onDragBeginEvent += value;
            }
            remove { this._onDragBeginEvent -= value; }
        }

        public event Action<PointerEventData> OnDragProcessed
        {
            add
            {
                this._onDragEvent -= value;
                this._onDragEvent += value;
            }
            remove { this._onDragEvent -= value; }
        }

        public event Action<PointerEventData> OnDragEnd
        {
            add
            {
                this._onDragEndEvent -= value;
                this._onDragEndEvent += value;
            }
            remove { this._onDragEndEvent -= value; }
        }

        /// <summary>
        /// The null check makes callbacks with no subscribers a no-op; eventData is forwarded
        /// unchanged. OnDrag and OnEndDrag follow the same pattern.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
            if (this._onDragBeginEvent != null)
            {
                this._onDragBeginEvent.Invoke(eventData);
            }
        }

        /// <summary>
        /// Called on each pointer movement during a drag, between OnBeginDrag and OnEndDrag.
        /// </summary>
        public void OnDrag(PointerEventData eventData)
        {
            if (this._onDragEvent != null)
            {
                this._onDragEvent.Invoke(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (this._onDragEndEvent != null)
            {
                this._onDragEndEvent.Invoke(eventData);
            }
        }
    }
}
