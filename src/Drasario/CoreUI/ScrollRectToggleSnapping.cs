/*
 * Drives a button that toggles snapping on a ScrollRectList. OnClick flips the list's Snap flag
 * and refreshes the button label, and Start sets the label once so it matches the initial flag.
 */
using TMPro;
using UnityEngine;

namespace Drasario.CoreUI
{
    public class ScrollRectToggleSnapping : MonoBehaviour
    {
        [SerializeField]
        private ScrollRectList _scrollRect;

        [SerializeField]
        private TextMeshProUGUI _buttonText;

        public void Start()
        {
            UpdateButtonText();
        }

        public void OnClick()
        {
            _scrollRect.Snap = !_scrollRect.Snap;

            UpdateButtonText();
        }

        private void UpdateButtonText()
        {
            if (_scrollRect.Snap)
            {
                _buttonText.text = "Disable Snaping";
            }
            else
            {
                _buttonText.text = "Enable Snaping";
            }
        }
    }
}
