// Stand-in for Unity's UI package (UnityEngine.UI.InputField): not the engine; the text held as set with
// onValueChanged fired on a change; focused while selected; no keyboard is
// connected.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        protected InputField() { }

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        /// <summary>
        /// Stored as given apart from null, unlike Unity, which applies line type, validation and
        /// the character limit.
        /// </summary>
        void SetText(string value, bool sendCallback)
        {
            value ??= "";
            if (m_Text == value) return;
            m_Text = value;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        public bool isFocused { get; private set; }

        /// <summary>
        /// Never becomes true in this stub, whereas Unity sets it when editing is cancelled.
        /// </summary>
        public bool wasCanceled { get; private set; }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            isFocused = IsActive() && IsInteractable();
            wasCanceled = false;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            isFocused = false;
            base.OnDeselect(eventData);
        }

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
    }
}
