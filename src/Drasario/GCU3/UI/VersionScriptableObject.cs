using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Scriptable object for controlling the live ops teams on their build navigation.
    /// </summary>
    public sealed class VersionScriptableObject : ScriptableObject
    {
        #region Public properties
        [SerializeField]
        private int _buildNumber = default;
        public int BuildNumber => _buildNumber;

        [SerializeField]
        private int _lastChangelist = default;
        /// <summary>
        /// Serialized so the value is set on the asset in the editor and read at runtime.
        /// </summary>
        public int LastChangelist => _lastChangelist;
        #endregion Public properties
    }
}
