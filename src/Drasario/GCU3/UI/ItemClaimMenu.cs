using Drasario.Core.UI;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Takes care of the display of claimable items
    /// </summary>
    public sealed class ItemClaimMenu : TimelineSkippableMenu
    {
        #region Serialzied members

        [SerializeField]
        private TextMeshProUGUI _textMeshPro = default;
        #endregion Serialzied members

        /// <summary>
        /// Show the pop-up and display the information
        /// </summary>
        /// <param name="text">given string</param>
        public void Show(string text)
        {
            // The text is set before the menu is shown so the first displayed frame already has
            // it.
            _textMeshPro.text = text;
            ((IMenu)this).Show();
        }
    }
}
