/*
 * Takes a snapshot of an ITopBarContent in plain fields, so the values stay fixed even if the
 * source later reports others. IsSameTitleUI compares the snapshot with another content to tell
 * whether the title area would look the same. A null source leaves every key empty and every flag
 * false.
 */
namespace Drasario.GCU3.UI
{
    public sealed class RuntimeTopBarContent : ITopBarContent
    {
        // =============================== ITopBarContent ============================

        public string TitleLocalizedTextKey => _titleLocalizedTextKey;
        public string SecondaryTitleLocalizedTextKey => _secondaryTitleLocalizedTextKey;
        public string InfoLocalizedTextKey => _infoLocalizedTextKey;
        public bool IsShowWalletMainCurrency => _isShowWalletMainCurrency;
        public bool IsShowWalletResources => _isShowWalletResources;
        public bool ShowDecorativeTitle => _showDecorativeTitle;

        // =============================== Methods ===================================

        public RuntimeTopBarContent(in ITopBarContent topBarContent)
        {
            // A null source keeps the field defaults: empty strings and false.
            if (topBarContent == null)
            {
                return;
            }

            _titleLocalizedTextKey = topBarContent.TitleLocalizedTextKey;
            _secondaryTitleLocalizedTextKey = topBarContent.SecondaryTitleLocalizedTextKey;
            _infoLocalizedTextKey = topBarContent.InfoLocalizedTextKey;
            _isShowWalletMainCurrency = topBarContent.IsShowWalletMainCurrency;
            _isShowWalletResources = topBarContent.IsShowWalletResources;
            _showDecorativeTitle = topBarContent.ShowDecorativeTitle;
        }

        /// <summary>
        /// Compares only the title key, the info key and the decorative flag; the secondary title
        /// and the wallet flags are ignored. Null and empty keys count as the same. When neither
        /// side has a title, the result is true without further checks. Example: title "A", no info
        /// and decorative true against title "A", null info and decorative true gives true; the
        /// same other content with info "B" gives false.
        /// </summary>
        public bool IsSameTitleUI(in ITopBarContent other)
        {
            if (other == null)
            {
                return false;
            }

            bool newContextHaveTitleKey = !string.IsNullOrEmpty(_titleLocalizedTextKey);
            bool otherContextHaveTitleKey = !string.IsNullOrEmpty(other.TitleLocalizedTextKey);

            if (newContextHaveTitleKey != otherContextHaveTitleKey)
            {
                return false;
            }

            if (newContextHaveTitleKey)
            {
                if (_titleLocalizedTextKey != other.TitleLocalizedTextKey)
                {
                    return false;
                }

                bool newContextHaveInfoTitleKey = !string.IsNullOrEmpty(_infoLocalizedTextKey);
                bool otherContextHaveInfoTitleKey = !string.IsNullOrEmpty(other.InfoLocalizedTextKey);

                if (newContextHaveInfoTitleKey != otherContextHaveInfoTitleKey)
                {
                    return false;
                }

                // Info keys are compared only when both sides have one, since two missing keys
                // already match.
                if (newContextHaveInfoTitleKey && _infoLocalizedTextKey != other.InfoLocalizedTextKey)
                {
                    return false;
                }

                // The decorative flag matters only when a title exists.
                if (_showDecorativeTitle != other.ShowDecorativeTitle)
                {
                    return false;
                }
            }

            return true;
        }

        // =============================== Privates ==================================

        private string _titleLocalizedTextKey = string.Empty;
        private string _secondaryTitleLocalizedTextKey = string.Empty;
        private string _infoLocalizedTextKey = string.Empty;
        private bool _isShowWalletMainCurrency;
        private bool _isShowWalletResources;
        private bool _showDecorativeTitle;
    }
}
