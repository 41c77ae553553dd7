using System;
using UnityEngine;
using UnityEngine.Events;
namespace Drasario.Common
{
    /// <summary>
    /// Widget allowing to display and setting string values.
    /// </summary>
    public abstract class IDebugMenuInputField : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Get the event raised when the input field's value is changed.
        /// </summary>
        public abstract UnityEvent<string> OnValueChanged { get; }

        /// <summary>
        /// Initialize the input field.
        /// </summary>
        /// <param name="label">The label on the corresponding input field object.</param>
        /// <param name="onValueChanged">Event invoked when the input value is changed.</param>
        public abstract void Init(string label, Action<string> onValueChanged);
        /// <summary>
        /// Set the value displayed on the input field.
        /// </summary>
        /// <param name="text">The string to set.</param>
        public abstract void SetValue(string text);

        /// <summary>
        /// Read the label on the input field object.
        /// </summary>
        public abstract string Label { get; }
        /// <summary>
        /// Read the value displayed on the input field.
        /// </summary>
        public abstract string Text { get; }

        /// <summary>
        /// Explicit implementation maps the interface gameObject to the component's GameObject.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
