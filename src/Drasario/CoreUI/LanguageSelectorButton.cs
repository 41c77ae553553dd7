/*
 * Labels a button with a language's display name taken from the localization catalog, and switches
 * the game to that language when clicked. If the catalog is not loaded yet, labelling is deferred
 * to its loaded event.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class LanguageSelectorButton : MonoBehaviour
    {
        [SerializeField]
        private TextMeshProUGUI _text;

        private string _languageCode = string.Empty;

        public void Init(string languageCode)
        {
            _languageCode = languageCode;

            var localizationCatalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();
            if (localizationCatalog.IsLoaded())
            {
                UpdateText(localizationCatalog);
            }
            else
            {
                // UpdateText unsubscribes itself, so the label is set once per load.
                localizationCatalog.CatalogLoadedEvent += UpdateText;
            }
        }

        /// <summary>
        /// Covers a button destroyed before the catalog finished loading. The HasInstance check
        /// avoids touching a manager that no longer exists.
        /// </summary>
        protected void OnDestroy()
        {
            if (DatabaseManager.HasInstance)
            {
                DatabaseManager.Instance.GetCatalog<LocalizationCatalog>().CatalogLoadedEvent -= UpdateText;
            }
        }

        /// <summary>
        /// Fallback order is LocalizedName, then LanguageName, then the record's own LanguageCode.
        /// A name that is blank or the literal "none" counts as missing. With no record at all, the
        /// raw code passed to Init is shown.
        /// </summary>
        private void UpdateText(ICatalog catalog)
        {
            (catalog as LocalizationCatalog).CatalogLoadedEvent -= UpdateText;

            var localizedLanguageData = (catalog as LocalizationCatalog).GetLocalization(_languageCode);

            if (localizedLanguageData != null)
            {
                if (!localizedLanguageData.LocalizedName.IsNullOrWhiteSpace() && localizedLanguageData.LocalizedName != "none")
                    _text.text = localizedLanguageData.LocalizedName;
                else if (!localizedLanguageData.LanguageName.IsNullOrWhiteSpace() && localizedLanguageData.LanguageName != "none")
                    _text.text = localizedLanguageData.LanguageName;
                else
                    _text.text = localizedLanguageData.LanguageCode;
            }
            else
            {
                _text.text = _languageCode;
            }
        }

        public void OnClick()
        {
            LanguageManager.Instance.ChangeLanguage(_languageCode, true);
        }
    }
}
