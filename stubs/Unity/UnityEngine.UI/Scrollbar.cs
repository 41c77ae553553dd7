// Stand-in for Unity's UI package (UnityEngine.UI.Scrollbar): not the engine; value clamped to 0..1 with
// onValueChanged on a change, moved by pointer drags along its rect and by keyboard / pad in tenths.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler, ICanvasElement
    {
        public enum Direction
        {
            LeftToRight = 0,
            RightToLeft = 1,
            BottomToTop = 2,
            TopToBottom = 3,
        }

        [Serializable]
        public class ScrollEvent : UnityEvent<float> { }

        [SerializeField] private Direction m_Direction = Direction.LeftToRight;
        [Range(0f, 1f)] [SerializeField] private float m_Value;
        [Range(0f, 1f)] [SerializeField] private float m_Size = 0.2f;
        [SerializeField] private ScrollEvent m_OnValueChanged = new ScrollEvent();

        protected Scrollbar() { }

        public float value
        {
            get => m_Value;
            set => Set(value);
        }

        public ScrollEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        const float stepSize = 0.1f;

        public virtual void Rebuild(CanvasUpdate executing) { }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }

        void Set(float input, bool sendCallback = true)
        {
            float newValue = Mathf.Clamp01(input);
            if (m_Value == newValue) return;
            m_Value = newValue;
            if (sendCallback) m_OnValueChanged.Invoke(m_Value);
        }

        enum Axis { Horizontal = 0, Vertical = 1 }

        Axis axis => (m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft) ? Axis.Horizontal : Axis.Vertical;
        bool reverseValue => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private bool MayDrag(PointerEventData eventData) => IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        /// <summary>
        /// Nothing is recorded when a drag begins, so dragging always centres the handle on the
        /// pointer. Unity's Scrollbar remembers where on the handle the drag started and keeps that
        /// offset. Unity's Scrollbar also steps the value by its size while the track is held down,
        /// which never happens in this stub.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            var container = transform as RectTransform;
            if (container == null) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(container, eventData.position, eventData.pressEventCamera, out Vector2 local)) return;
            local -= container.rect.position;
            float length = container.rect.size[(int)axis];
            float remaining = length * (1 - m_Size);
            if (remaining <= 0) return;
            float val = Mathf.Clamp01((local[(int)axis] - length * m_Size * 0.5f) / remaining);
            Set(reverseValue ? 1f - val : val);
        }

        internal override bool MovesAlong(bool horizontal) => horizontal == (axis == Axis.Horizontal);

        internal override void StepAlong(bool towardsEnd) => Set(value + (towardsEnd != reverseValue ? stepSize : -stepSize));

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;
    }
}
