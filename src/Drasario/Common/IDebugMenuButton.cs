using System;
using UnityEngine;
namespace Drasario.Common
{
    /// <summary>
    /// A simple button invoking a callback when clicked.
    /// </summary>
    public abstract class IDebugMenuButton : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Initialize the widget.
        /// </summary>
        /// <param name="label">The text displayed next to the button.</param>
        /// <param name="onClick">Event invoked when the button is clicked.</param>
        public abstract void Init(string label, Action onClick);

        public abstract string Label { set; get; }
        /// <summary>
        /// Explicit implementation forwards the interface member to the component's own gameObject.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
