/*
 * Drives the look of one menu button from calls made by other UI code. It sets the title, bottom,
 * right and tooltip text, a paint preview, a height preset, a player marker, a carousel, and
 * animator-backed negative, used, disabled and purchase states. The bottom and right setters also
 * show their panel, and only the matching Disable method hides it again. The tooltip keeps a flag
 * of which setter ran last, so EnableTooltip brings back the localizer only in localized mode.
 * Most setters return early when their target is unassigned, but the animator, activation-handler
 * and player-marker methods have no such check.
 */
using Drasario.Core.UI;
using Drasario.Core.UI.Tools;
using Drasario.GCU3.Tools;
using Drasario.Racing.Catalogs;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Configures one menu button. Each plain-text setter turns the localizer off so it cannot
    /// overwrite the text, and each key setter turns it back on.
    /// </summary>
    public sealed class ButtonUIHandler : MonoBehaviour
    {
        [SerializeField] private LocalizedTextMeshPro _titleLocalizedText;
        [SerializeField] private LocalizedTextMeshPro _bottomLocalizedText;
        /// <summary>
        /// The bottom setters check this panel, not _bottomLocalizedText, so assigning the panel
        /// also requires assigning the localized text.
        /// </summary>
        [SerializeField] private GameObject _bottomTextPanel;
        [SerializeField] private LocalizedTextMeshPro _rightLocalizedText;
        [SerializeField] private GameObject _rightTextPanel;
        [SerializeField] private PaintPreviewPanel _paintPreviewPanel;
        [SerializeField] private RectTransform _rectTransform;
        [SerializeField] private AnimatorParameterHandler _negativeButtonHandler;
        /// <summary>
        /// SetHeightLarge, SetHeightNormal and SetHeightSmall pass these values to SetHeight, and
        /// inspector values replace the defaults.
        /// </summary>
        [SerializeField] private float _largeHeight = 192;
        [SerializeField] private float _normalHeight = 128;
        [SerializeField] private float _smallHeight = 80;
        [SerializeField] private Image _playerSelectionImage;
        [SerializeField] private Sprite _player1Sprite;
        [SerializeField] private Sprite _player2Sprite;
        /// <summary>
        /// Each handler receives the bool passed to SetUsed or SetDisabled, and neither method
        /// checks it for null.
        /// </summary>
        [SerializeField] private EventOnActivationHandler _usedHandler = new EventOnActivationHandler();
        [SerializeField] private EventOnActivationHandler _disabledHandler = new EventOnActivationHandler();
        [SerializeField] private AnimatorTriggerHandler _purchaseTriggerHandler;

        [Header("InfoPanel")]
        [SerializeField] private GameObject _infoPanelTooltipGameObject;
        [SerializeField] private LocalizedTextMeshPro _infoPanelTooltipLocalizedText;
        [SerializeField] private TextMeshProUGUI _infoPanelTooltipText;

        /// <summary>
        /// This starts true, so EnableTooltip(true) turns the localizer on if it runs before either
        /// tooltip setter.
        /// </summary>
        private bool _isTooltipLocalized = true;

        [Header("Carousel")]
        [SerializeField] private CarouselHandler _carouselHandler;

        public void SetTitleText(in string text)
        {
            if (_titleLocalizedText == null)
            {
                return;
            }

            _titleLocalizedText.enabled = false;
            _titleLocalizedText.TextMesh.text = text;
        }

        public void SetTitleLocalizedKey(in string localizedKey)
        {
            if (_titleLocalizedText == null)
            {
                return;
            }

            _titleLocalizedText.enabled = true;
            _titleLocalizedText.SetUniqueId(localizedKey);
        }

        public void SetBottomText(in string text)
        {
            if (_bottomTextPanel == null)
            {
                return;
            }

            // Setting text also reveals the panel, so a panel hidden by DisableBottomText
            // reappears on the next bottom setter.
            _bottomTextPanel.SetActive(true);
            _bottomLocalizedText.enabled = false;
            _bottomLocalizedText.TextMesh.text = text;
        }

        public void SetBottomTextLocalizedKey(in string localizedKey)
        {
            if (_bottomTextPanel == null)
            {
                return;
            }

            _bottomTextPanel.SetActive(true);
            _bottomLocalizedText.enabled = true;
            _bottomLocalizedText.SetUniqueId(localizedKey);
        }

        public void DisableBottomText()
        {
            _bottomTextPanel?.SetActive(false);
        }

        public void SetRightText(in string text)
        {
            if (_rightTextPanel == null)
            {
                return;
            }

            _rightTextPanel.SetActive(true);
            _rightLocalizedText.enabled = false;
            _rightLocalizedText.TextMesh.text = text;
        }

        public void SetRightTextLocalizedKey(in string localizedKey)
        {
            if (_rightTextPanel == null)
            {
                return;
            }

            _rightTextPanel.SetActive(true);
            _rightLocalizedText.enabled = true;
            _rightLocalizedText.SetUniqueId(localizedKey);
        }

        public void DisableRightText()
        {
            _rightTextPanel?.SetActive(false);
        }

        public void SetPaintPreview(in IPaintSettings paintSettings)
        {
            if (_paintPreviewPanel == null)
            {
                return;
            }

            // A null paint setting hides the preview instead of initializing it, so the panel
            // never shows stale settings.
            if (paintSettings != null)
            {
                _paintPreviewPanel.gameObject.SetActive(true);
                _paintPreviewPanel.Initialize(in paintSettings);
            }
            else
            {
                _paintPreviewPanel.gameObject.SetActive(false);
            }
        }

        public void SetHeightSmall()
        {
            SetHeight(in _smallHeight);
        }

        public void SetHeightNormal()
        {
            SetHeight(in _normalHeight);
        }

        public void SetHeightLarge()
        {
            SetHeight(in _largeHeight);
        }

        public void SetNegativeButton(in bool enable)
        {
            // There is no null check here, so _negativeButtonHandler must be assigned before this
            // is called.
            _negativeButtonHandler.SetParameterValue(in enable);
        }

        public void SetUsed(in bool isUsed)
        {
            _usedHandler.Activate(in isUsed);
        }

        public void SetLocalizedTooltipText(in string localizedKey)
        {
            if (_infoPanelTooltipGameObject == null)
            {
                return;
            }

            // The flag is set here so that a later EnableTooltip(true) knows to re-enable the
            // localizer.
            _isTooltipLocalized = true;
            _infoPanelTooltipLocalizedText.enabled = true;
            _infoPanelTooltipLocalizedText.SetUniqueId(localizedKey);
        }

        public void SetTooltipText(in string tooltipText)
        {
            if (_infoPanelTooltipGameObject == null)
            {
                return;
            }

            // Plain tooltip text goes to _infoPanelTooltipText, a separate field, and the
            // localizer is turned off so it does not overwrite that text.
            _isTooltipLocalized = false;
            _infoPanelTooltipLocalizedText.enabled = false;
            _infoPanelTooltipText.text = tooltipText;
        }

        /// <summary>
        /// Unlike the setters, this has no null check, so it needs the tooltip object assigned.
        /// </summary>
        public void EnableTooltip(in bool isEnabled)
        {
            _infoPanelTooltipGameObject.SetActive(isEnabled);
            // After SetTooltipText, EnableTooltip(true) leaves the localizer off so the plain text
            // stays. EnableTooltip(false) turns it off in either mode.
            _infoPanelTooltipLocalizedText.enabled = isEnabled && _isTooltipLocalized;
        }

        public void SetDisabled(in bool isDisabled)
        {
            _disabledHandler.Activate(in isDisabled);
        }

        public void PlayPurchaseAnimation()
        {
            // There is no null check, so _purchaseTriggerHandler must be assigned.
            _purchaseTriggerHandler.SetTrigger();
        }

        /// <summary>
        /// Only player indices 0 and 1 have sprites. Null or any other index hides the marker.
        /// </summary>
        public void SetSpecificPlayerIndex(in int? specificPlayerIndex)
        {
            if (specificPlayerIndex == null)
            {
                _playerSelectionImage.gameObject.SetActive(false);
                return;
            }

            _playerSelectionImage.gameObject.SetActive(true);
            // The nullable index is compared by value, and null was already handled above.
            if (specificPlayerIndex == 0)
            {
                _playerSelectionImage.sprite = _player1Sprite;
            }
            else if (specificPlayerIndex == 1)
            {
                _playerSelectionImage.sprite = _player2Sprite;
            }
            else
            {
                // For an index of 2, the marker is first activated and then hidden again in the
                // same call, and its sprite is left as it was.
                _playerSelectionImage.gameObject.SetActive(false);
            }
        }

        public void EnableCarousel(in bool isEnabled, ICarouselUIDataProvider dataProvider)
        {
            if (_carouselHandler == null)
            {
                return;
            }

            // The data provider is set even when the carousel is being hidden.
            _carouselHandler.Initialize(dataProvider);
            _carouselHandler.gameObject.SetActive(isEnabled);
        }

        /// <summary>
        /// A LayoutElement takes priority because a layout group would override sizeDelta. For
        /// example, SetHeightSmall gives 80 by default.
        /// </summary>
        private void SetHeight(in float height)
        {
            // The LayoutElement is looked up on each call, so adding one or removing one later
            // changes which branch runs.
            LayoutElement layoutElement = GetComponent<LayoutElement>();
            if (layoutElement != null)
            {
                layoutElement.preferredHeight = height;
            }
            else
            {
                // sizeDelta is returned by value, so the changed y must be written back. Only x
                // and y survive the round trip, so a height of 128 keeps the current width.
                Vector3 sizeDelta = _rectTransform.sizeDelta;
                sizeDelta.y = height;
                _rectTransform.sizeDelta = sizeDelta;
            }
        }
    }
}
