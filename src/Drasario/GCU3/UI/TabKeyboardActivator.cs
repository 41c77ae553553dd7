using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Activate/Deactivate the GameObject and its components that are enabled for keyboard device
    /// </summary>
    public sealed class TabKeyboardActivator : MonoBehaviour
    {
        // Unity Methods ================================================================

        #region Unity Methods

        /// <summary>
        /// Switch the activate state of the Gameobject
        /// </summary>
        private void Start()
        {
            // The object is only ever activated here; nothing in this class deactivates it.
            Switch();
        }

        #endregion Unity Methods

        #region Switcher Methods

        /// <summary>
        /// Activate the GameObject
        /// </summary>
        private void Switch()
        {
            gameObject.SetActive(true);
        }

        #endregion Switcher Methods
    }
}
