// Stand-in for the TextMesh Pro package (TMPro.TMP_InputField): not the package; the text (cut to the character
// limit) with onValueChanged, and onEndEdit when focus is left; focus follows selection and submit; while focused it
// takes the characters typed on the keyboard (Keyboard.current's text input), the first replacing the whole text
// (selected when focus comes, as the package selects it).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Each typed character, whatever it is, is appended to the text, or replaces it if it is the
    /// first after focus. No key works as an edit command and there is no caret. Characters are not
    /// checked against the content type, while the package filters them (only digits for
    /// IntegerNumber, for example).
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        public enum ContentType
        {
            Standard = 0,
            Autocorrected = 1,
            IntegerNumber = 2,
            DecimalNumber = 3,
            Alphanumeric = 4,
            Name = 5,
            EmailAddress = 6,
            Password = 7,
            Pin = 8,
            Custom = 9,
        }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType = ContentType.Standard;
        [SerializeField] private int m_CharacterLimit = 0;
        [SerializeField] private bool m_ReadOnly = false;
        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        private bool m_AllowInput;
        private bool m_TextSelected;
        private Keyboard m_Keyboard;

        protected TMP_InputField() { }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                if (m_ContentType == value) return;
                m_ContentType = value;
                ForceLabelUpdate();
            }
        }

        public int characterLimit
        {
            get => m_CharacterLimit;
            set
            {
                m_CharacterLimit = Math.Max(0, value);
                if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) SetText(m_Text.Substring(0, m_CharacterLimit), true);
            }
        }

        public bool isFocused => m_AllowInput;

        public string text
        {
            get => m_Text;
            set => SetText(value, true);
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback = true)
        {
            value ??= string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
        }

        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public void ForceLabelUpdate() => UpdateLabel();

        // The label shows the text (dots for a password); the placeholder shows while the text is empty.
        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
                m_TextComponent.text = m_ContentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        private void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || m_AllowInput) return;
            m_AllowInput = true;
            m_TextSelected = true;
            m_Keyboard = Keyboard.current;
            if (m_Keyboard != null) m_Keyboard.onTextInput += OnTextInput;
        }

        private void OnTextInput(char character)
        {
            if (m_ReadOnly) return;
            SetText(m_TextSelected ? character.ToString() : m_Text + character, true);
            m_TextSelected = false;
        }

        private void StopTextInput()
        {
            m_AllowInput = false;
            if (m_Keyboard != null) m_Keyboard.onTextInput -= OnTextInput;
            m_Keyboard = null;
        }

        private void DeactivateInputField()
        {
            if (!m_AllowInput) return;
            StopTextInput();
            if (!m_ReadOnly) m_OnEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused)
            {
                ActivateInputField();
                return;
            }
            DeactivateInputField();
        }

        /// <summary>
        /// Cancel ends the edit and keeps the text typed so far, while the package by default puts
        /// back the text the field held when editing began.
        /// </summary>
        public virtual void OnCancel(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            DeactivateInputField();
        }

        protected override void OnDisable()
        {
            StopTextInput();
            base.OnDisable();
        }
    }
}
