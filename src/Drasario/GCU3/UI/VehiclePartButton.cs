/*
 * Sets up a button for one vehicle part: its name, a status line and, depending on lock status,
 * whether it is clickable and which callback it fires. Locked and Equipped parts are
 * non-interactable. Clicking an Unlocked part moves it to Equipped and clicking a Buyable one
 * moves it to Unlocked, each by calling SetValues again on the same part.
 */
using Drasario.Core.Localization;
using Drasario.Common;
using Drasario.Racing.Catalogs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    [RequireComponent(typeof(Button))]
    [UseVisualElements]
    public sealed class VehiclePartButton : MonoBehaviour
    {
        /// <summary>
        /// The lock status is chosen by the caller and decides the status text, interactability and
        /// click callback.
        /// </summary>
        public enum VehiclePartLockStatus
        {
            Locked,
            Buyable,
            Unlocked,
            Equipped
        }

        #region Inspector Data
        [Header("Text components")]
        [SerializeField]
        private TextMeshProUGUI _partName = null;
        [SerializeField]
        private TextMeshProUGUI _partStatus = null;

        [Header("Text values")]
        [SerializeField]
        private LocalizedString _lockedLocalizedString = null;
        [SerializeField]
        private LocalizedString _toEquipLocalizedString = null;
        [SerializeField]
        private LocalizedString _equippedLocalizedString = null;

        /// <summary>
        /// Cached in Awake; RequireComponent ensures the Button exists, and SetValues depends on
        /// this cache.
        /// </summary>
        private Button _selfButton = null;
        /// <summary>
        /// Remembered so the click callbacks can run SetValues again on the same part.
        /// </summary>
        private VehiclePart _vehiclePart = null;

        #endregion
        #region Unity Events

        private void OnDestroy()
        {
            _selfButton = null;
            _vehiclePart = null;
        }

        private void Awake()
        {
            _selfButton = GetComponent<Button>();
        }
        #endregion
        #region Public Interface
        public void SetValues(VehiclePart vehiclePart, VehiclePartLockStatus vehiclePartLockStatus)
        {
            _vehiclePart = vehiclePart;
            
            string name = vehiclePart.LocalizedName.Text;
            // An empty or whitespace localized name falls back to the part's raw Name.
            if (name.IsNullOrWhiteSpace())
            {
                name = vehiclePart.Name;
            }
            
            _partName.SetText(name);

            // Clearing runtime listeners first keeps repeated SetValues calls from stacking
            // callbacks; persistent listeners assigned in the inspector are not affected.
            _selfButton.onClick.RemoveAllListeners();

            switch (vehiclePartLockStatus)
            {
                case VehiclePartLockStatus.Locked:
                    _partStatus.SetText(_lockedLocalizedString.Text);
                    _selfButton.interactable = false;
                    break;
                case VehiclePartLockStatus.Unlocked:
                    _partStatus.SetText(_toEquipLocalizedString.Text);
                    _selfButton.interactable = true;
                    _selfButton.onClick.AddListener(OnEquipVehiclePartButtonClicked);
                    break;
                case VehiclePartLockStatus.Buyable:
                    _partStatus.SetText("$10.000 [FAKE PRICE]");
                    _selfButton.interactable = true;
                    _selfButton.onClick.AddListener(OnBuyVehiclePartButtonCLicked);
                    break;
                case VehiclePartLockStatus.Equipped:
                    _partStatus.SetText(_equippedLocalizedString.Text);
                    _selfButton.interactable = false;
                    break;
            }
        }

        #endregion
        #region Callbacks
        private void OnBuyVehiclePartButtonCLicked()
        {
            Debug.Log("Buy part [FAKE BUY]");
            // Only the button's own display changes here: the part is shown as Unlocked and can
            // then be equipped.
            SetValues(_vehiclePart, VehiclePartLockStatus.Unlocked);
        }

        private void OnEquipVehiclePartButtonClicked()
        {
            Debug.Log("Equip part");
            SetValues(_vehiclePart, VehiclePartLockStatus.Equipped);
        }
        #endregion
    }
}
