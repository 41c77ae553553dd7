/*
 * Exposes three inspector-assigned buttons through read-only properties. It adds no listeners
 * itself, so whoever reads the properties must wire them.
 */
using UnityEngine;
using Drasario.CoreUI;
using UnityEngine.UI;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeToggleUI : MonoBehaviour
    {
        #region SERIALIZED FIELDS

        [SerializeField]
        private Button _toggleSaveLoadUIButton;

        [SerializeField]
        private Button _toggleVehicleUIButton;

        [SerializeField]
        private Button _toggleEnvironmentUIButton;

        #endregion

        #region PUBLIC METHODS

        public Button ToggleSaveLoadUIButton => _toggleSaveLoadUIButton;
        public Button ToggleVehicleUIButton => _toggleVehicleUIButton;
        public Button ToggleEnvironmentUIButton => _toggleEnvironmentUIButton;

        #endregion

    }
}
