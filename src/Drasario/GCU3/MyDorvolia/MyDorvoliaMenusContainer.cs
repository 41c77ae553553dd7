using UnityEngine;

using Drasario.Core.UI;
using Drasario.CoreUI;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Container for the different MyDorvolia menus
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MyDorvoliaMenusContainer : MonoBehaviour, IToggleableUI
    {
        #region Serialized properties
        /// <summary>
        /// Collection of menus to display according to the different tasks required
        /// by the GCU3 component
        /// </summary>
        [SerializeField] private IMenu[] _myDorvoliaMenus = default;
        #endregion

        /// <summary>
        /// Gets <see cref="GameObject.activeInHierarchy"/> of
        /// our GameObject
        /// </summary>
        public bool IsShown => gameObject.activeInHierarchy;

        /// <summary>
        /// Gets the first that is of <typeparamref name="t_menuType"/>
        /// present in <see cref="_myDorvoliaMenus"/>
        /// </summary>
        /// <typeparam name="t_menuType">Preferred menu type</typeparam>
        /// <param name="myDorvoliaMenu">Found menu</param>
        /// <returns>If the preferred menu type was present in <see cref="_myDorvoliaMenus"/></returns>
        internal bool TryGetFirstMenuOfType<t_menuType>(out t_menuType myDorvoliaMenu)
            where t_menuType : class, IMyDorvoliaMenu
        {
            // An unassigned array is treated like an empty one, with no menu found.
            if (_myDorvoliaMenus == null)
            {
                myDorvoliaMenu = null;
                return false;
            }

            for (int iterator = 0, length = _myDorvoliaMenus.Length; iterator < length; iterator++)
            {
                // The "as" cast gives null for both empty slots and menus of another type, so
                // either case just moves on to the next entry.
                myDorvoliaMenu = _myDorvoliaMenus[iterator] as t_menuType;
            
                // Array order decides the result, and when several menus match, the earliest one
                // wins.
                if (myDorvoliaMenu != null)
                    return true;
            }

            myDorvoliaMenu = null;
            return false;
        }

        /// <summary>
        /// Display all the menus
        /// </summary>
        /// <seealso cref="IToggleableUI.Show()"/>
        public void Show()
        {
            // Activating the container's GameObject shows every child menu at once, and IsShown
            // also depends on the parent objects being active.
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Hide all the menus
        /// </summary>
        /// <seealso cref="IToggleableUI.Hide()"/>
        public void Hide()
        {
            gameObject.SetActive(false);
        }
    }
}
