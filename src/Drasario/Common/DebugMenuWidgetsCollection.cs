/*
 * ScriptableObject asset that holds one prefab reference for each debug menu widget kind. The
 * references are assigned in the Unity inspector and exposed through read-only properties, so code
 * can instantiate widgets without hard-coding prefabs.
 */
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// This scriptable object allows to easily change the prefab associated to a widget.
    /// </summary>
    public class DebugMenuWidgetsCollection : ScriptableObject
    {
        /// <summary>
        /// Private serialized fields can be assigned in the inspector but not replaced from code;
        /// an unassigned field reads as null through its property.
        /// </summary>
        [SerializeField]
        private IDebugMenuVariable _variablePrefab;
        [SerializeField]
        private IDebugMenuButton _buttonPrefab;
        [SerializeField]
        private IDebugMenuInputField _inputFieldPrefab;
        [SerializeField]
        private IDebugMenuDropDown _dropDownPrefab;
        [SerializeField]
        private IDebugMenuToggle _togglePrefab;
        [SerializeField]
        private IDebugMenuLog _logPrefab;

        public IDebugMenuVariable VariablePrefab
        {
            get { return _variablePrefab; }
        }

        public IDebugMenuButton ButtonPrefab
        {
            get { return _buttonPrefab; }
        }

        public IDebugMenuInputField InputFieldPrefab
        {
            get { return _inputFieldPrefab; }
        }

        public IDebugMenuDropDown DropDownPrefab
        {
            get { return _dropDownPrefab; }
        }

        public IDebugMenuToggle TogglePrefab
        {
            get { return _togglePrefab; }
        }

        public IDebugMenuLog LogPrefab
        {
            get { return _logPrefab; }
        }
    }
}
