/*
 * Implements IToggleableUI by activating or deactivating its own GameObject. IsShown reads
 * activeSelf, so it can be true while a parent is inactive.
 */
using UnityEngine;
using Drasario.CoreUI;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeToggleableUI : MonoBehaviour, IToggleableUI
    {
        public bool IsShown => gameObject.activeSelf;

        #region Public method

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        #endregion
    }
}
