/*
 * Chooses the active language pack once the localization catalog is ready, then keeps the catalog,
 * the thread culture and listeners in step with it. Start fetches the catalog and calls
 * OnConnectionEstablished, which runs Initialize at once or after the catalog's load event.
 * Initialize reads the available codes and remapping tables, then AutoDetectLanguage picks a
 * forced, saved, device or default code and passes it to ChangeLanguage. ChangeLanguage remaps and
 * overrides the code, checks it against the loaded packs, selects it in the catalog, applies a
 * matching CultureInfo and raises LanguageChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Drasario.Core.Localization
{
    using UnityEngine;
    using Drasario.Common;
    using Game;
    using Game.Player;
    using FileSystem;
    using Network;

    [ExecuteInEditMode]
    public class LanguageManager : IGenericManager<LanguageManager>
    {
        public static List<string> LANGUAGE_CODES = new List<string>()
        {
            "spa",
            "ita",
            "rus",
            "jpn",
            "tur",
            "bra",
            "prt",
            "kor",
            "fra",
            "eng",
            "ger",
            "ara"
        };

        /// <summary>
        /// Captured once when the class's static fields are initialised, so later culture changes,
        /// including SwitchToUSCulture and ApplyCulture, do not alter it. GetCultureInfo and
        /// FindCulture return it when no culture matches.
        /// </summary>
        private static readonly CultureInfo DEFAULT_CULTURE = CultureInfo.CurrentCulture;

        [Tooltip("That's the language pack that will be loaded as a fallback.")]
        [SerializeField]
        private string _defaultLanguageCode = "eng";

        #region Fields
        [SerializeField]
        private bool _forceLanguage;

        [SerializeField]
        private string _forcedLanguageCode = "eng";

        [SerializeField]
        private List<string> _whiteList;

        [SerializeField]
        private OrdinalLocalization _ordinalNumbers;

        [SerializeField]
        private TimeSpanLocalization _timeSpanUnits;

        [SerializeField]
        private DateTimeLocalization _dateTimeLocHelper;

        [SerializeField]
        private UnitsLocalization _units;

        /// <summary>
        /// Entries are checked in list order, and the first whose OriginalLanguage equals the code
        /// wins.
        /// </summary>
        [SerializeField]
        private List<LanguageOverride> _languageOverrides;
        /// <summary>
        /// Stays "eng" until ChangeLanguage accepts a code.
        /// </summary>
        private string _selectedLanguageCode = "eng";
        /// <summary>
        /// Filled by Initialize. Until then IsLanguageAvailable logs an error and reports every
        /// code as unavailable.
        /// </summary>
        private List<string> _availableLanguages;

        /// <summary>
        /// Both tables are taken from the catalog configuration in Initialize and cleared in
        /// OnDestroy. While they are null, remapping returns codes unchanged and FindCulture uses
        /// only the code it is given.
        /// </summary>
        private IReadOnlyDictionary<string, string> _languageCodeRemappings;
        private IReadOnlyDictionary<string, string> _specificCultureRemappings;

        private bool _isInitialized;

        private LocalizationCatalog _catalog;
        /// <summary>
        /// Kept in a field so that OnCatalogLoaded can unsubscribe with a delegate equal to the one
        /// that was added.
        /// </summary>
        private Action<ICatalog> _loadingCallback;

        private Action<string> _languageChangedEvent;
        private Action _languageDetectedEvent;
        /// <summary>
        /// Static, so it outlives instances. Initialize invokes it once and then clears it, so a
        /// handler added afterwards runs only on a later Initialize.
        /// </summary>
        private static Action _managerInitializedEvent = null;
        private Action _managerDestroyedEvent;
        #endregion

        #region Accessors
        public string SelectedLanguageCode {
            get { return _selectedLanguageCode; }
        }

        public List<string> AvailableLanguages {
            get { return _availableLanguages; }
        }

        public OrdinalLocalization OrdinalNumbers {
            get { return _ordinalNumbers; }
        }

        public TimeSpanLocalization TimeSpanUnits {
            get { return _timeSpanUnits; }
        }

        public DateTimeLocalization DateTimeLocHelper {
            get { return _dateTimeLocHelper; }
        }

        public UnitsLocalization Units {
            get { return _units; }
        }

        public bool ForceLanguage
        {
            get { return _forceLanguage; }
        }

        public string ForcedLanguageCode
        {
            get { return _forcedLanguageCode; }
        }

        public static string Identifier {
            get { return "y?{0w2HM"; }
        }

        public bool IsInitialized {
            get { return _isInitialized; }
        }

        public IReadOnlyDictionary<string, string> LanguageCodeRemappings {
            get { return _languageCodeRemappings; }
        }

        public IReadOnlyDictionary<string, string> SpecificCultureRemappings {
            get { return _specificCultureRemappings; }
        }
        #endregion

        /// <summary>
        /// Removing before adding means a handler added twice is still registered once; the other
        /// three events use the same pattern.
        /// </summary>
        public event Action<string> LanguageChangedEvent {
            add {
                _languageChangedEvent -= value;
                _languageChangedEvent += value;
            }
            remove { _languageChangedEvent -= value; }
        }

        public event Action LanguageDetectedEvent {
            add {
                _languageDetectedEvent -= value;
                _languageDetectedEvent += value;
            }
            remove { _languageDetectedEvent -= value; }
        }

        public static event Action ManagerInitializedEvent {
            add {
                _managerInitializedEvent -= value;
                _managerInitializedEvent += value;
            }
            remove { _managerInitializedEvent -= value; }
        }

        public event Action ManagerDestroyedEvent {
            add {
                _managerDestroyedEvent -= value;
                _managerDestroyedEvent += value;
            }
            remove { _managerDestroyedEvent -= value; }
        }

        /// <summary>
        /// The code is remapped first, then overridden, so with a "deu" to "ger" remapping, "deu"
        /// is checked as "ger" and only then matched against overrides. An unavailable result logs
        /// a warning and leaves the selection, the catalog and the culture unchanged, without
        /// raising the event. This path does not consult the white list.
        /// </summary>
        public void ChangeLanguage(string languageCode, bool save = true)
        {
            if (_catalog == null)
            {
                IDrasarioLogger.LogWarning<CoreTags.Language>("No localization catalog referenced.");
                return;
            }


            languageCode = ApplyLanguageRemappings(languageCode);
            languageCode = ApplyLanguageOverrides(languageCode);

            if (IsLanguageAvailable(languageCode) == false)
            {
                IDrasarioLogger.LogWarning<CoreTags.Language>("Wanted language (" + languageCode + ") is not available");
                return;
            }

            _selectedLanguageCode = languageCode;
            IDrasarioLogger.Log<CoreTags.Language>("Selected language : " + languageCode);

            if (save)
            {
                SaveToPlayerProfile(_selectedLanguageCode);
            }

            if (_catalog != null)
            {
                _catalog.SelectLanguage (_selectedLanguageCode);
            }

            ApplyCulture (_selectedLanguageCode);

            // Listeners receive the final code after remapping and overrides, not the argument as
            // passed.
            _languageChangedEvent?.Invoke(languageCode);
        }

        private void ApplyCulture(string languageCode)
        {
            CultureInfo cultureInfo = FindSpecificCulture(languageCode);
            if (cultureInfo != null)
            {
                // Sets the default culture for threads that have no culture set explicitly. A
                // thread whose culture was assigned directly, for example through
                // SwitchToUSCulture, keeps that culture.
                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                IDrasarioLogger.Log<CoreTags.Language>("Applying the following culture : " + cultureInfo.Name + " - " + cultureInfo.DisplayName);
            }
            else
            {
                IDrasarioLogger.Log<CoreTags.Language>("Could not found specific culture for : " + languageCode);
            }
        }

        /// <summary>
        /// Matches the name of Unity's SystemLanguage value, such as "French", against
        /// CultureInfo.EnglishName. A name with no exact match gives DEFAULT_CULTURE.
        /// </summary>
        public static CultureInfo GetCurrentCulture()
        {
            return GetCultureInfo(Application.systemLanguage.ToString());
        }

        public static string GetCurrent2LettersCountryCode()
        {
            // Returns the culture's two-letter ISO language name in upper case, for example "FR"
            // for French.
            return GetCurrentCulture().TwoLetterISOLanguageName.ToUpper();
        }

        public static string GetCurrent3LettersCountryCode()
        {
            // Returns the three-letter ISO language name in lower case, for example "fra", which
            // is the form FindCulture compares.
            return GetCurrentCulture().ThreeLetterISOLanguageName.ToLower();
        }

        public static List<string> RetrieveAvailableLanguages()
        {
            List<string> fileNames = new List<string>(DatabaseManager.Instance.GetCatalog<LocalizationCatalog>().LoadedLanguages);

            string result = string.Empty;
            for (int i = 0; i < fileNames.Count; i++)
            {
                // take only the last 3 characters
                fileNames[i] = fileNames[i].Substring(fileNames[i].Length - 3, 3);
                if (i < fileNames.Count - 1)
                {
                    result += fileNames[i] + ", ";
                }
                else
                {
                    result += fileNames[i];
                }
            }

            IDrasarioLogger.Log<CoreTags.Language>($"Loading available languages, found {fileNames.Count} files : {result}");

            // Sorting happens after logging, so the log shows catalog order while callers receive
            // an alphabetical list.
            fileNames.Sort();
            return fileNames;
        }

        public void SwitchToUSCulture()
        {
            // Affects only the calling thread; RestoreCurrentCulture reverses it.
            System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
        }

        public void RestoreCurrentCulture()
        {
            // Rebuilds the culture from the device language through FindSpecificCulture, so
            // specific remappings apply, for example "ara" to ar-EG when configured. It does not
            // restore whatever culture was active before SwitchToUSCulture.
            string languageCode = GetCurrent3LettersCountryCode();
            System.Threading.Thread.CurrentThread.CurrentCulture = FindSpecificCulture(languageCode);
        }

        protected override void Awake()
        {
            // Logs the error but still continues into base.Awake.
            if (enabled == false)
            {
                IDrasarioLogger.LogError<CoreTags.Language>("Singleton is disabled : this shouldn't happen !");
            }

            base.Awake();
        }

        protected override void Start()
        {
            base.Start();

            // The catalog must be fetched before OnConnectionEstablished, which does nothing while
            // _catalog is null.
            _catalog = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>();

            if (IGameManager.Instance != null)
            {
                OnConnectionEstablished(null, isSigned: true);
            }
            else
            {
                OnConnectionEstablished(null, isSigned: true);
            }

            if (_catalog == null)
            {
                IDrasarioLogger.LogWarning<CoreTags.Language>("You haven't selected a localization catalog in the language manager. Localized texts won't work.");
            }

            // Runs whether or not the catalog exists, even while Initialize is still waiting for
            // the catalog to load.
            LocalizedStringsManager.Instance.Initialize();
        }

        protected override void OnDestroy()
        {
            // Clearing the static ManagerInitializedEvent also drops handlers that were meant for
            // any later instance. ManagerDestroyedEvent is invoked first and only then cleared.
            _languageChangedEvent = null;
            _languageDetectedEvent = null;
            _managerInitializedEvent = null;

            _managerDestroyedEvent?.Invoke();
            _managerDestroyedEvent = null;

            _languageCodeRemappings = null;
            _specificCultureRemappings = null;

            base.OnDestroy();
        }

        private void SaveToPlayerProfile(string selectedLanguageCode)
        {

        }

        private string LoadFromPlayerProfile()
        {
            return string.Empty;
        }

        private void AutoDetectLanguage()
        {
            // Priority is the forced code, then the saved profile code, then the device culture,
            // then the default code.
            if (_forceLanguage && IsLanguageAvailable(_forcedLanguageCode) && IsWhiteListed(_forcedLanguageCode))
            {
                ChangeLanguage(_forcedLanguageCode);
            }
            else
            {
                string languageFromProfile = LoadFromPlayerProfile();

                // A profile value is rejected when it is blank, the literal "null", or not
                // white-listed.
                if ( languageFromProfile.IsNullOrWhiteSpace() == false &&
                     languageFromProfile != "null" &&
                     IsWhiteListed(languageFromProfile) == true)
                {
                    ChangeLanguage(languageFromProfile);
                }
                else
                {
                    CultureInfo deviceCulture = GetCurrentCulture();
                    if (deviceCulture != null)
                    {
                        IDrasarioLogger.Log<CoreTags.Language>("Current culture : " + deviceCulture.ThreeLetterISOLanguageName);
                        // The device's three-letter code gets the same remapping and overrides as
                        // ChangeLanguage, so availability and the white list are checked on the
                        // mapped code.
                        string languageCode = deviceCulture.ThreeLetterISOLanguageName;
                        languageCode = ApplyLanguageRemappings(languageCode);
                        languageCode = ApplyLanguageOverrides(languageCode);

                        if (IsLanguageAvailable(languageCode) && IsWhiteListed(languageCode))
                        {
                            ChangeLanguage(languageCode);
                        }
                        else
                        {
                            IDrasarioLogger.LogWarning<CoreTags.Language>($"Could not load device language {languageCode}, falling back to English.");
                            ChangeLanguage(_defaultLanguageCode);
                        }
                    }
                }
            }

            // Raised even when every ChangeLanguage call was rejected.
            _languageDetectedEvent?.Invoke();
        }

        private string ApplyLanguageOverrides(string languageCode)
        {
            // Single pass: a replacement is not checked against the list again, so overrides do
            // not chain.
            foreach (LanguageOverride overrideCode in _languageOverrides)
            {
                if (overrideCode.OriginalLanguage == languageCode)
                {
                    languageCode = overrideCode.ReplacementLanguage;
                    IDrasarioLogger.Log<CoreTags.Language>("Found an override language : override " + overrideCode.OriginalLanguage + " with " + overrideCode.ReplacementLanguage);
                    break;
                }
            }

            return languageCode;
        }

        private string ApplyLanguageRemappings(string languageCode)
        {
            if (_languageCodeRemappings == null) {
                return languageCode;
            }

            // A single lookup: codes without an entry pass through unchanged, and a remapped
            // result is not remapped again.
            if (_languageCodeRemappings.ContainsKey(languageCode)) {
                languageCode = _languageCodeRemappings[languageCode];
            }

            return languageCode;
        }

        public bool IsWhiteListed(string languageCode)
        {
            if (_whiteList == null || _whiteList.Count <= 0)
            {
                return true;
            }

            return _whiteList.Contains(languageCode);
        }

        /// <summary>
        /// Requires an exact, case-sensitive match against the three-letter codes produced by
        /// RetrieveAvailableLanguages.
        /// </summary>
        private bool IsLanguageAvailable(string languageCode)
        {
            if (_availableLanguages == null)
            {
                IDrasarioLogger.LogError<CoreTags.Language>("Languages not initialized");
                return false;
            }

            foreach (string l in _availableLanguages)
            {
                if (l == languageCode)
                {
                    return true;
                }
            }

            return false;
        }

        private static CultureInfo GetCultureInfo(string englishName)
        {
            // Scans every installed culture on each call.
            var cInfoArray = CultureInfo.GetCultures(CultureTypes.AllCultures);

            for (var index = 0; index < cInfoArray.Length; index++)
            {
                if (cInfoArray[index].EnglishName == englishName)
                {
                    return (cInfoArray[index]);
                }
            }

            return (DEFAULT_CULTURE);
        }

        public CultureInfo FindSpecificCulture (string threeLetterISOCode)
        {
            return FindCulture(threeLetterISOCode, false);
        }

        public CultureInfo FindNeutralCulture (string threeLetterISOCode)
        {
            return FindCulture(threeLetterISOCode, true);
        }

        private CultureInfo FindCulture(string threeLetterISOCode, bool isNeutral)
        {
            // Specific lookups try the configured culture name first, for example "ara" creating
            // ar-EG; neutral lookups skip this step.
            if (!isNeutral && _specificCultureRemappings != null && _specificCultureRemappings.TryGetValue(threeLetterISOCode, out string specificCulture)) {
                return CultureInfo.CreateSpecificCulture(specificCulture);
            }

            var cInfoArray = CultureInfo.GetCultures(CultureTypes.AllCultures);

            // The candidates are the code itself, its forward remapping, and the first key that
            // remaps to it. For example, "ger" with a "deu" to "ger" entry adds "deu", the
            // three-letter name .NET reports for German.
            var languageCodes = new List<string>();
            languageCodes.Add(threeLetterISOCode);

            if (_languageCodeRemappings != null) {
                if (_languageCodeRemappings.TryGetValue(threeLetterISOCode, out string remapping)) {
                    languageCodes.Add(remapping);
                }

                foreach (var pair in _languageCodeRemappings) {
                    if (pair.Value == threeLetterISOCode) {
                        languageCodes.Add(pair.Key);
                        break;
                    }
                }
            }

            // The outer loop runs over cultures, so the first culture in GetCultures order that
            // matches any candidate wins, whatever the candidate order. If nothing matches,
            // DEFAULT_CULTURE is returned.
            for (var index = 0; index < cInfoArray.Length; index++)
            {
                if (cInfoArray[index].IsNeutralCulture == isNeutral) {
                    foreach (var code in languageCodes) {
                        if (cInfoArray[index].ThreeLetterISOLanguageName == code) {
                            return (cInfoArray[index]);
                        }
                    }
                }
            }

            return DEFAULT_CULTURE;
        }

        /// <summary>
        /// Does nothing for an unsigned player outside offline mode, or without a catalog. A loaded
        /// catalog initialises at once; otherwise initialisation waits for CatalogLoadedEvent.
        /// </summary>
        private void OnConnectionEstablished(IBasePlayerProfile playerProfile, bool isSigned)
        {
            if (isSigned == false && INetworkManager.Instance.OfflineMode == false)
            {
                return;
            }

            if (_catalog == null)
            {
                return;
            }

            if (_catalog.IsCatalogLoaded)
            {
                Initialize(playerProfile);
                return;
            }

            // The lambda captures the profile. Its Invoke method is subscribed, so removal needs
            // the same _loadingCallback instance to build an equal delegate.
            _loadingCallback = (catalog) => OnCatalogLoaded(catalog, playerProfile);
            _catalog.CatalogLoadedEvent += _loadingCallback.Invoke;
        }

        private void OnCatalogLoaded(ICatalog catalog, IBasePlayerProfile playerProfile)
        {
            // Must unsubscribe before the field is cleared, because the removed delegate is built
            // from the field.
            _catalog.CatalogLoadedEvent -= _loadingCallback.Invoke;
            _loadingCallback = null;

            Initialize(playerProfile);
        }

        private void Initialize(IBasePlayerProfile playerProfile)
        {
            // The available languages and remapping tables must be set before AutoDetectLanguage,
            // because IsLanguageAvailable and ApplyLanguageRemappings read them.
            _availableLanguages = RetrieveAvailableLanguages();

            if (_catalog != null)
            {
                _languageCodeRemappings = _catalog.Data.Configuration.LanguageCodeRemappings;
                _specificCultureRemappings = _catalog.Data.Configuration.SpecificCultureRemappings;
            }

            AutoDetectLanguage();

            if (_catalog != null)
            {
                // Pushes the selected code to the catalog even when every ChangeLanguage call was
                // rejected, so the catalog matches _selectedLanguageCode.
                _catalog.SelectLanguage(_selectedLanguageCode);
            }

            // Writes the chosen code back to the profile only when it differs.
            if (playerProfile != null && playerProfile.Language != _selectedLanguageCode)
            {
                playerProfile.Language = _selectedLanguageCode;
            }

            _isInitialized = true;

            if (_managerInitializedEvent != null)
            {
                _managerInitializedEvent.Invoke();
                _managerInitializedEvent = null;
            }
        }
    }
}
