/*
 * Shows one of several inspector-authored texts, each tagged with a language code, on a
 * TextMeshPro or Unity UI Text component, and switches it when the language changes. Start
 * disables the component unless an "eng" entry exists, then either proceeds at once or waits for
 * the LanguageManager's initialization event. Once the manager exists, the component subscribes to
 * language changes and applies the manager's selected language. SelectLocalization applies the
 * manager's code remapping, stores the code and writes the matching text, falling back to the
 * English entry. OnDestroy removes both subscriptions.
 */
using Drasario.Common;
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.Localization
{
    public class StandaloneLocalizedText : MonoBehaviour
    {
        [SerializeField]
        private Loc[] _localizations;

        [SerializeField]
        private TMPro.TextMeshProUGUI _tmproText;

        [SerializeField]
        private UnityEngine.UI.Text _unityText;

        /// <summary>
        /// A three-letter ISO 639 code, so entries must use three-letter codes like this one to be
        /// matched.
        /// </summary>
        private const string ENGLISH_ISO_LANGUAGE_NAME = "eng";

        private string _languageCode = string.Empty;
        /// <summary>
        /// Stays empty until SelectLocalization has stored a code. The English fallback relies on
        /// the entry that CheckIntegrity requires before the component runs.
        /// </summary>
        public string LocalizedText
        {
            get
            {
                if (!_languageCode.IsNullOrWhiteSpace())
                {
                    Loc localizedText = FindLoc(_languageCode);
                    if (localizedText != null)
                    {
                        return localizedText.Text;
                    }
                    else
                    {
                        localizedText = FindLoc(ENGLISH_ISO_LANGUAGE_NAME);
                        return localizedText.Text;
                    }
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The TextMeshPro field takes precedence: if both are assigned, only it is written and
        /// read. With neither assigned, the setter does nothing and the getter returns empty.
        /// </summary>
        private string Text
        {
            set
            {
                if (_tmproText != null)
                {
                    _tmproText.text = value;
                    return;
                }

                if (_unityText != null)
                {
                    _unityText.text = value;
                    return;
                }
            }

            get
            {
                if (_tmproText != null)
                {
                    return _tmproText.text;
                }

                if (_unityText != null)
                {
                    return _unityText.text;
                }

                return string.Empty;
            }
        }

        protected void Start()
        {
            if (!CheckIntegrity())
            {
                this.enabled = false;
                return;
            }

            // If the manager isn't available yet, setup is deferred to its initialization event
            // instead of being done now.
            if (LanguageManager.Instance != null)
            {
                OnManagerInitialized();
            }
            else
            {
                LanguageManager.ManagerInitializedEvent += OnManagerInitialized;
            }
        }

        protected void OnDestroy()
        {
            LanguageManager.ManagerInitializedEvent -= OnManagerInitialized;
            // HasInstance is checked first so that the language-change handler is removed only
            // when a manager exists.
            if (LanguageManager.HasInstance)
            {
                LanguageManager.Instance.LanguageChangedEvent -= OnLanguageChanged;
            }
        }

        private bool CheckIntegrity()
        {
            //check if we have a definition for English
            for (int i = 0; i < _localizations.Length; ++i)
            {
                // string.Equals is an ordinal, case-sensitive comparison, so "ENG" does not count
                // as the English entry.
                if (_localizations[i].LanguageCode.Equals(ENGLISH_ISO_LANGUAGE_NAME))
                {
                    return true;
                }
            }

            Drasario.Common.Logger.LogWarning(this.GetType().Name, "No localization defined for english (language code : " + ENGLISH_ISO_LANGUAGE_NAME + ").");
            return false;
        }

        private void SelectLocalization(string languageCode)
        {
            // A remapped code replaces the incoming one both for the lookup and in _languageCode,
            // so LocalizedText later resolves the same entry.
            if (LanguageManager.Instance.LanguageCodeRemappings.ContainsKey(languageCode))
            {
                languageCode = LanguageManager.Instance.LanguageCodeRemappings[languageCode];
            }

            _languageCode = languageCode;
            Loc localizedText = FindLoc(_languageCode);
            if (localizedText != null)
            {
                Text = localizedText.Text;
            }
            else
            {
                localizedText = FindLoc(ENGLISH_ISO_LANGUAGE_NAME);
                Text = localizedText.Text;
            }
        }

        private Loc FindLoc(string languageCode)
        {
            foreach (Loc loc in _localizations)
            {
                // The first entry with an exactly matching code wins; later duplicates for the
                // same code are never shown.
                if (loc.LanguageCode == languageCode)
                {
                    return loc;
                }
            }

            return null;
        }

        private void OnManagerInitialized()
        {
            // Unsubscribing first keeps this from running again on a later initialization event,
            // whether it was called directly or by the event.
            LanguageManager.ManagerInitializedEvent -= OnManagerInitialized;
            LanguageManager.Instance.LanguageChangedEvent += OnLanguageChanged;

            string language = DetectLanguage();

            SelectLocalization(language);
        }

        private void OnLanguageChanged(string languageCode)
        {
            SelectLocalization(languageCode);
        }

        private static string DetectLanguage()
        {
            if (LanguageManager.Instance != null)
            {
                // The manager's selected code comes first. The current culture, and then "eng",
                // are used only when no manager instance is returned.
                return LanguageManager.Instance.SelectedLanguageCode;
            }

            CultureInfo currentCulture = LanguageManager.GetCurrentCulture();
            if (currentCulture == null)
            {
                return ENGLISH_ISO_LANGUAGE_NAME;
            }

            // A three-letter name is returned to match the format of the fallback code above.
            return currentCulture.ThreeLetterISOLanguageName;
        }

        [Serializable]
        private class Loc
        {
            [SerializeField]
            [TextArea]
            private string _text = string.Empty;
            public string Text => _text;
            [SerializeField]
            private string _languageCode = string.Empty;
            public string LanguageCode => _languageCode;
        }
    }
}
