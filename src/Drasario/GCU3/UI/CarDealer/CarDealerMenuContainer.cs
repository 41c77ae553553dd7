/*
 * Holds inspector references to the three car dealer menus and shows or hides them together by
 * toggling its own GameObject.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Drasario.CoreUI;
using Drasario.Core.UI;
using Drasario.Core.Inputs;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerMenuContainer : MonoBehaviour, IToggleableUI
    {
        #region Members
        /// <summary>
        /// Assigned in the inspector; the properties below return these references without further
        /// checks.
        /// </summary>
        [SerializeField] private CarDealerMenu _carDealerMenu = null;
        [SerializeField] private CarDealerStationMenu _carDealerStationMenu = null;
        [SerializeField] private CarDealerStationInteractionMenu _carDealerStationInteractionMenu = null;
        #endregion Members

        #region Properties
        /// <summary>
        /// Uses activeInHierarchy, so this still reads false after Show if any parent object is
        /// inactive.
        /// </summary>
        public bool IsShown => gameObject.activeInHierarchy;

        public CarDealerMenu CarDealerMenu => _carDealerMenu;

        public CarDealerStationMenu CarDealerStationMenu => _carDealerStationMenu;

        public CarDealerStationInteractionMenu CarDealerStationInteractionMenu => _carDealerStationInteractionMenu;
        #endregion Properties

        #region Methods
        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }
        #endregion Methods
    }
}
