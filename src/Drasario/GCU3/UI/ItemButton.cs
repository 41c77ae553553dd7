/*
 * Binds one item data element to a button's visuals and relays its clicks. Initialize stores the
 * element and Refresh probes it for optional provider interfaces, pushing each matching value to
 * the ButtonUIHandler and resetting most features the element lacks to a default. OnButtonPressed
 * raises ButtonPressed with this button, so subscribers can read ItemButtonData and use the two
 * anchor transforms to place a confirm menu. OnDestroy deletes the held element and drops all
 * subscribers.
 */
using System;
using Drasario.GCU3.GameModes.Modules;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public sealed class ItemButton : MonoBehaviour
    {
        [SerializeField]
        private ButtonUIHandler _buttonUIHandler;

        [SerializeField]
        private GCU3ScrollRectItem _scrollRectItem;

        [Header("Modal Confirm Menu Anchors")]
        [SerializeField]
        private Transform _topLeftAnchor;
        [SerializeField]
        private Transform _topRightAnchor;

        private GameModes.Modules.ScrollableItemsData.IItemDataElement _itemButtonData;

        /// <summary>
        /// Triggered when the button is clicked
        /// </summary>
        private Action<ItemButton> _buttonPressedEvent;
        /// <summary>
        /// The add accessor removes the handler before adding it, so subscribing the same handler
        /// twice still leaves one subscription and one call per press.
        /// </summary>
        public event Action<ItemButton> ButtonPressed
        {
            add
            {
                _buttonPressedEvent -= value;
                _buttonPressedEvent += value;
            }
            remove => _buttonPressedEvent -= value;
        }

        public GameModes.Modules.ScrollableItemsData.IItemDataElement ItemButtonData => _itemButtonData;

        public Transform TopLeftAnchorTransform => _topLeftAnchor;
        public Transform TopRightAnchorTransform => _topRightAnchor;

        /// <summary>
        /// [Preserve] keeps this method through Unity's managed code stripping, which matters when
        /// it is reached only through a serialized UI event binding.
        /// </summary>
        [Preserve]
        public void OnButtonPressed()
        {
            _buttonPressedEvent?.Invoke(this);
        }

        /// <summary>
        /// The element then belongs to this button: OnDestroy calls Delete on whichever element is
        /// held at that moment.
        /// </summary>
        public void Initialize(in GameModes.Modules.ScrollableItemsData.IItemDataElement itemButtonData)
        {
            _itemButtonData = itemButtonData;
            Refresh();
        }

        public void Refresh()
        {
            // Title has no else branch: data implementing neither title interface keeps the
            // previous title. A plain title wins over a localized key when both interfaces are
            // present.
            if (_itemButtonData is ITitleUIDataProvider titleUIDataProvider)
            {
                _buttonUIHandler.SetTitleText(titleUIDataProvider.TitleText);
            }
            else if (_itemButtonData is ILocalizedTitleUIDataProvider localizedTitleUIDataProvider)
            {
                _buttonUIHandler.SetTitleLocalizedKey(localizedTitleUIDataProvider.TitleLocalizedKey);
            }

            // Plain bottom text is used only when it is non-empty. If it is empty, a non-empty
            // localized key is tried, and if that is empty too the bottom text is hidden. For
            // example, BottomText "" with key "k" shows the localized key.
            if (_itemButtonData is IBottomTextUIDataProvider bottomTextUIDataProvider && !string.IsNullOrEmpty(bottomTextUIDataProvider.BottomText))
            {
                _buttonUIHandler.SetBottomText(bottomTextUIDataProvider.BottomText);
            }
            else if (_itemButtonData is ILocalizedBottomTextUIDataProvider localizedBottomTextUIDataProvider && !string.IsNullOrEmpty(localizedBottomTextUIDataProvider.BottomTextLocalizedKey))
            {
                _buttonUIHandler.SetBottomTextLocalizedKey(localizedBottomTextUIDataProvider.BottomTextLocalizedKey);
            }
            else
            {
                _buttonUIHandler.DisableBottomText();
            }
            
            // Same priority as the bottom text: plain text, then localized key, else hidden.
            if (_itemButtonData is IRightTextUIDataProvider rightTextUIDataProvider && !string.IsNullOrEmpty(rightTextUIDataProvider.RightText))
            {
                _buttonUIHandler.SetRightText(rightTextUIDataProvider.RightText);
            }
            else if (_itemButtonData is ILocalizedRightTextUIDataProvider localizedRightTextUIDataProvider && !string.IsNullOrEmpty(localizedRightTextUIDataProvider.RightTextLocalizedKey))
            {
                _buttonUIHandler.SetRightTextLocalizedKey(localizedRightTextUIDataProvider.RightTextLocalizedKey);
            }
            else
            {
                _buttonUIHandler.DisableRightText();
            }

            if (_itemButtonData is IPaintPreviewUIDataProvider paintPreviewUIDataProvider)
            {
                _buttonUIHandler.SetPaintPreview(paintPreviewUIDataProvider.PaintSettings);
            }
            else
            {
                _buttonUIHandler.SetPaintPreview(null);
            }

            // A Height value outside the three cases reaches the default branch and leaves the
            // current height unchanged. Data without this interface is reset to Normal.
            if (_itemButtonData is IButtonHeightDataProvider buttonHeightDataProvider)
            {
                switch (buttonHeightDataProvider.ButtonHeight)
                {
                    case IButtonHeightDataProvider.Height.Small:
                        _buttonUIHandler.SetHeightSmall();
                        break;

                    case IButtonHeightDataProvider.Height.Large:
                        _buttonUIHandler.SetHeightLarge();
                        break;

                    case IButtonHeightDataProvider.Height.Normal:
                        _buttonUIHandler.SetHeightNormal();
                        break;

                    default:
                        break;
                }
            }
            else
            {
                _buttonUIHandler.SetHeightNormal();
            }

            if (_itemButtonData is INegativeButtonUIDataProvider negativeButtonUIDataProvider
                && negativeButtonUIDataProvider.IsNegativeButton)
            {
                _buttonUIHandler.SetNegativeButton(true);
            }
            else
            {
                _buttonUIHandler.SetNegativeButton(false);
            }

            // The localized tooltip is checked first, so an element with both tooltip kinds
            // enabled shows the localized one.
            if (_itemButtonData is ILocalizedTooltipUIDataProvider localizedTooltipUIDataProvider
                && localizedTooltipUIDataProvider.EnableTooltip)
            {
                _buttonUIHandler.EnableTooltip(true);
                _buttonUIHandler.SetLocalizedTooltipText(localizedTooltipUIDataProvider.TooltipLocalizedKey);
            }
            else if (_itemButtonData is ITooltipUIDataProvider tooltipUIDataProvider
                && tooltipUIDataProvider.EnableTooltip)
            {
                _buttonUIHandler.EnableTooltip(true);
                _buttonUIHandler.SetTooltipText(tooltipUIDataProvider.TooltipText);
            }
            else
            {
                _buttonUIHandler.EnableTooltip(false);
            }

            bool isUsedButton = _itemButtonData is IUsedButtonUIDataProvider usedButtonUIDataProvider && usedButtonUIDataProvider.IsUsedButton;
            _buttonUIHandler.SetUsed(isUsedButton);

            bool isDisabledButton = _itemButtonData is IDisabledButtonUIDataProvider disabledButtonUIDataProvider && disabledButtonUIDataProvider.IsDisabledButton;
            _buttonUIHandler.SetDisabled(isDisabledButton);

            // No else branch: data without this interface keeps whatever player index was set
            // before.
            if (_itemButtonData is IPlayerSelectionDataProvider playerSelectionDataProvider)
            {
                _buttonUIHandler.SetSpecificPlayerIndex(playerSelectionDataProvider.SpecificPlayerIndex);
            }

            if (_itemButtonData is ICarouselUIDataProvider carouselUIDataProvider
                && carouselUIDataProvider.ShowCarouselIcons)
            {
                // The provider itself is passed so the handler can read the carousel details from
                // it.
                _buttonUIHandler.EnableCarousel(true, carouselUIDataProvider);
            }
            else
            {
                _buttonUIHandler.EnableCarousel(false, null);
            }
        }

        public void EnableTopSeparatorVisibilityRect(in bool enable, in bool isTall)
        {
            _scrollRectItem.EnableTopSeparatorVisibilityRect(in enable, isTall);
        }

        public void PlayPurchaseAnimation()
        {
            _buttonUIHandler.PlayPurchaseAnimation();
        }

        /// <summary>
        /// The field is cleared after Delete, so a later Initialize or Refresh starts without the
        /// deleted element.
        /// </summary>
        private void OnDestroy()
        {
            if (_itemButtonData != null)
            {
                _itemButtonData.Delete();
                _itemButtonData = default;
            }

            _buttonPressedEvent = null;
        }
    }
}
