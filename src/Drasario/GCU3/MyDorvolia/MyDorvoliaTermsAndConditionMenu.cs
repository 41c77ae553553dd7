/*
 * Shows the terms acceptance step. Continue is enabled only while the terms-read toggle is on, and
 * two buttons open the terms of use and the privacy policy through Application.OpenURL. Before
 * opening, each URL gets a language argument built from the current localization, looked up in a
 * serialized table that maps localization ids to two-letter ISO 639-1 codes; without a match the
 * URL opens unchanged. The newsletter toggle is only exposed through ReceiveNewsletterToggled for
 * other code to read.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Common;

namespace Drasario.GCU3.MyDorvolia
{
    /// <summary>
    /// Menu for accepting Terms of Use and Privacy Policy
    /// </summary>
    public sealed class MyDorvoliaTermsAndConditionMenu : IMyDorvoliaMenu<MyDorvoliaTermsAndConditionMenuContext>
    {
        /// <summary>
        /// Only this separator is inserted before the language argument, so the configured URLs are
        /// expected to already contain a query string.
        /// </summary>
        private const string URL_ARGUMENT_SEPARATOR = "&";

        [SerializeField] private string _languageUrlArgumentName = string.Empty;

        [SerializeField, Tooltip("Url for the Terms Of Use, without the language argument.")]
        private string _termsOfUseUrl = string.Empty;
        [SerializeField, Tooltip("Url for the Privacy Policy, without the language argument.")]
        private string _privacyPolicyUrl = string.Empty;
        [SerializeField] private Button _openTermsOfUse = default;
        [SerializeField] private Button _openPrivacyPolicy = default;
        [SerializeField] private Toggle _receiveNewsletterToggle = default;
        [SerializeField] private Toggle _termsReadToggle = default;
        /// <summary>
        /// Searched in order by TryGetLanguageCode; if two entries share a localization id, the
        /// first one wins.
        /// </summary>
        [SerializeField] private List<LocalizationISO639_1CodePair> _localizationToIso639_1LanguageCodes = default;

        internal bool ReceiveNewsletterToggled => _receiveNewsletterToggle.isOn;

        protected override void Awake()
        {
            base.Awake();

            // Reset before the listener is attached, so the reset does not call
            // OnTermsReadToggled. Continue is then disabled explicitly to match the unchecked
            // toggle.
            _termsReadToggle.isOn = false;
            
            _termsReadToggle.onValueChanged.AddListener(OnTermsReadToggled);
            _openTermsOfUse.onClick.AddListener(OnOpenTermsOfUseButtonClicked);
            _openPrivacyPolicy.onClick.AddListener(OnOpenPrivacyPolicyButtonClicked);
            
            SetDisableContinueButton(true);
        }

        protected override void OnDestroy()
        {
            if (_termsReadToggle != null)
                _termsReadToggle.onValueChanged.RemoveListener(OnTermsReadToggled);
            
            if (_openTermsOfUse != null)
                _openTermsOfUse.onClick.RemoveListener(OnOpenTermsOfUseButtonClicked);

            if (_openPrivacyPolicy)
                _openPrivacyPolicy.onClick.RemoveListener(OnOpenPrivacyPolicyButtonClicked);
            
            base.OnDestroy();
        }

        /// <inheritdoc cref="IMyDorvoliaMenu.TryContinue"/>
        protected override Task<bool> TryContinue()
        {
            // Checks the toggle again at continue time, independently of the button state kept by
            // OnTermsReadToggled.
            if (!_termsReadToggle.isOn)
                return Task.FromResult(false);

            return Task.FromResult(true);
        }

        /// <summary>
        /// Gets the corresponding ISO-639-1 two letter language code from a localization ID.
        /// </summary>
        /// <param name="localizationId">The <see cref="UniqueId"/> of the <see cref="Localization"/> looked for.</param>
        /// <param name="languageCode">The <see cref="languageCode"/> is an out param, and will be filled with the corresponding code</param>
        /// <returns>Returns if the language code was found for that localization.</returns>
        private bool TryGetLanguageCode(UniqueId localizationId, out string languageCode)
        {
            // A linear scan that returns the first pair whose id equals the argument. With no
            // match, the code is set to an empty string and false is returned.
            for (int iterator = 0, length = _localizationToIso639_1LanguageCodes.Count; iterator < length; iterator++)
            {
                LocalizationISO639_1CodePair pair = _localizationToIso639_1LanguageCodes[iterator];
                
                if (pair.LocalizationId == localizationId)
                {
                    languageCode = pair.Iso639_1Code;
                    return true;
                }
            }

            languageCode = string.Empty;
            return false;
        }

        /// <summary>
        /// Adds to the end of an url, a language argument, used to display the documents in the correct language
        /// </summary>
        /// <param name="url">The url of the document we want to open.</param>
        private string AppendLanguageArgumentToUrl(string url)
        {
            // Reads the active localization from the catalog held by the DatabaseManager scene
            // singleton on each click, so a language change applies to the next document opened.
            LocalizationCatalog localizationCatalog =
                BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<
                    LocalizationCatalog>();
            Drasario.Core.Localization.Localization currentLocalization = localizationCatalog.CurrentLocalization;

            if (!TryGetLanguageCode(currentLocalization.UniqueId, out string languageCode))
            {
                IDrasarioLogger.LogWarning<GCU3Tags.MyDorvolia>(this.GetType().Name, $"Missing language code for {localizationCatalog.CurrentLocalization}");
                // Logs a warning and opens the document without a language argument instead of
                // failing.
                return url;
            }
            else
            {
                // A URL ending in ?page=tou, with argument name lang and code fr, becomes
                // ?page=tou&lang=fr.
                return $"{url}{URL_ARGUMENT_SEPARATOR}{_languageUrlArgumentName}{"="}{languageCode}";
            }
        }

        /// <summary>
        /// Keeps the continue button in step with the toggle: on enables it, off disables it.
        /// </summary>
        private void OnTermsReadToggled(bool isOn)
        {
            SetDisableContinueButton(!isOn);
        }

        private void OnOpenTermsOfUseButtonClicked()
        {
            Application.OpenURL(AppendLanguageArgumentToUrl(_termsOfUseUrl));
        }

        private void OnOpenPrivacyPolicyButtonClicked()
        {
            Application.OpenURL(AppendLanguageArgumentToUrl(_privacyPolicyUrl));
        }
        
        /// <summary>
        /// An Inspector-editable row that pairs a localization id with its ISO 639-1 code. Unset
        /// rows hold UniqueId.Invalid and an empty code, so they match no real localization.
        /// </summary>
        [System.Serializable]
        private class LocalizationISO639_1CodePair
        {
            [SerializeField, Drasario.Core.UniqueIdLinker(typeof(Drasario.Core.Localization.Localization))] private UniqueId _localizationId = UniqueId.Invalid;
            [SerializeField] private string _iso639_1Code = string.Empty;
            
            public UniqueId LocalizationId => _localizationId;
            public string Iso639_1Code => _iso639_1Code;
        }
    }
}
