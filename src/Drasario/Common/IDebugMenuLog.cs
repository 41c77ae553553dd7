using UnityEngine;
namespace Drasario.Common
{
    /// <summary>
    /// A widget allowing to display a log (history of strings).
    /// </summary>
    public abstract class IDebugMenuLog : MonoBehaviour, IDebugMenuWidget
    {
        /// <summary>
        /// Initialize the log.
        /// </summary>
        /// <param name="label">The label found on the corresponding object.</param>
        /// <param name="maxLines">The maximum line count to log (the older are discarded).</param>
        /// <param name="displayTimeStamp">Displays of the time at which the log is receive ?</param>
        public abstract void Init(string label, int maxLines, bool displayTimeStamp);
        /// <summary>
        /// Erase all lines displayed.
        /// </summary>
        public abstract void Clear();
        /// <summary>
        /// Add/display a line.
        /// </summary>
        public abstract void AddLine(string line);

        /// <summary>
        /// Read the label on the object.
        /// </summary>
        public abstract string Label { get; }

        /// <summary>
        /// Explicit implementation maps the interface gameObject to the component's GameObject.
        /// </summary>
        GameObject IDebugMenuWidget.gameObject
        {
            get { return gameObject; }
        }
    }
}
