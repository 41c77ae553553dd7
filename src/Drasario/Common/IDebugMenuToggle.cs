using UnityEngine;
using UnityEngine.Events;
namespace Drasario.Common
{
    /// <summary>
    /// A toggle.
    /// </summary>
    public abstract class IDebugMenuToggle : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Get the event raised when the toggle is changed.
        /// </summary>
        public abstract UnityEvent<bool> OnValueChanged { get; }

        /// <summary>
        /// Initialize the toggle.
        /// </summary>
        public abstract void Init(string label);

        /// <summary>
        /// Read the label on the toggle object.
        /// </summary>
        public abstract string Label { get; }
        /// <summary>
        /// Read/change the toggle value.
        /// </summary>
        public abstract bool IsOn { get; set; }

        /// <summary>
        /// Exposes the component's own GameObject through the interface.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
