using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
namespace Drasario.Common
{
    /// <summary>
    /// A widget allowing to select a value.
    /// </summary>
    public abstract class IDebugMenuDropDown : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Event invoked when the value has been changed.
        /// </summary>
        public abstract UnityEvent<int> OnValueChanged { get; }

        /// <summary>
        /// Initialize the widget.
        /// </summary>
        public abstract void Init(string label, List<string> values);
        /// <summary>
        /// Add multiple items.
        /// </summary>
        public abstract void AddItems(List<string> values);
        /// <summary>
        /// Add an item.
        /// </summary>
        public abstract void AddItem(string value);
        /// <summary>
        /// Clear completelly the list.
        /// </summary>
        public abstract void ClearOptions();

        /// <summary>
        /// Read the label.
        /// </summary>
        public abstract string Label { get; }
        /// <summary>
        /// Select/read the selected item (string).
        /// </summary>
        public abstract string SelectedItem { get; set; }
        /// <summary>
        /// Select/read the selected item (index of item in the list).
        /// </summary>
        public abstract int SelectedItemIndex { get; set; }

        /// <summary>
        /// Explicit implementation maps the interface gameObject to the component's GameObject.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
