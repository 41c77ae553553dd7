/*
 * Holds the vehicle-pick and customization panels so photo mode modules can reach them once the
 * prefab exists; IsShown follows the GameObject's own active flag.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.Racing.PhotoMode
{
    public class PhotoModeUIVehicleManager : IMenu, IToggleableUI
    {
        [Header("UIVehicleManager")]
        [SerializeField] private PhotoModeVehiclePickUI _photoModeVehiclePickUI;
        [SerializeField] private PhotoModeCustomizationUI _photoModeCustomizationUI;

        public bool IsShown => gameObject.activeSelf;
        public PhotoModeVehiclePickUI PhotoModeVehiclePickUI => _photoModeVehiclePickUI;
        public PhotoModeCustomizationUI PhotoModeCustomizationUI => _photoModeCustomizationUI;

        protected override void OnDestroy()
        {
            _photoModeVehiclePickUI = null;
            _photoModeCustomizationUI = null;
            base.OnDestroy();
        }

        protected override void Awake()
        {
            base.Awake();
            // Starts hidden; PhotoModeUIVehicleModule calls Show right after instantiating the
            // prefab and reading this component.
            Hide();
        }
    }
}
