/*
 * Item data for the "go to next chapter" button. While disabled, it also shows a tooltip whose
 * localization key is supplied by the caller.
 */
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public sealed class NextChapterSelectionDataElement : IItemDataElement, ILocalizedTitleUIDataProvider, IDisabledButtonUIDataProvider, ILocalizedTooltipUIDataProvider
    {
        private string _titleLocalizedKey = string.Empty;
        private bool _isEnabled = true;
        private string _key = string.Empty;

        public string TitleLocalizedKey => _titleLocalizedKey;
        /// <summary>
        /// Disabled state and tooltip visibility are both derived from `_isEnabled`, so the tooltip
        /// shows exactly when the button is disabled.
        /// </summary>
        public bool IsDisabledButton => !_isEnabled;
        public string TooltipLocalizedKey => _key;
        public bool EnableTooltip => !_isEnabled;

        public NextChapterSelectionDataElement(in string titleLocalizedKey, bool isEnabled, string localizationKey)
        {
            _titleLocalizedKey = titleLocalizedKey;
            _isEnabled = isEnabled;
            _key = localizationKey;
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public override void Delete()
        {

        }
    }
}
