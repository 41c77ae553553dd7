using UnityEngine;
namespace Drasario.Common
{
    /// <summary>
    /// A simple label displayed on the debug menu.
    /// </summary>
    public abstract class IDebugMenuVariable : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Initialize the label.
        /// </summary>
        /// <param name="label">The label of the variable.</param>
        /// <param name="value">The value behind the variable.</param>
        public abstract void Init(string label, object value, ObjectRefreshDelegate refreshData = null);

        /// <summary>
        /// Read the label.
        /// </summary>
        public abstract string Label { get; }

        /// <summary>
        /// Timely refresh.
        /// </summary>
        public abstract void UpdateValue(object value);

        /// <summary>
        /// Exposes the component's own GameObject through the interface.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
