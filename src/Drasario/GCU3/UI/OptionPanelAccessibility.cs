/*
 * Option panel for language and unit system. Initialize loads the accessibility save data, builds
 * a language selector from the serialized language settings and sets the unit selector to the
 * saved unit. Picking a language changes the game language at once. OnDisable tears the language
 * handler down, writes the unit index and the active language code back into the save data, saves,
 * and drops its references, so Initialize must run again before the next use.
 */
using System.Collections.Generic;

using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.Game.Save;

using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Common.UseVisualElementsAttribute]
    public sealed partial class OptionPanelAccessibility : IOptionPanel
    {
        [SerializeField]
        private List<LanguageOptionSettings> _languageOptionSettingsList = new List<LanguageOptionSettings>();

        [SerializeField]
        private OptionSelector _languageSelector = default;
        /// <summary>
        /// Replaced by a fully built handler in InitializeLanguagePanel and set to null in
        /// OnDisable.
        /// </summary>
        private OptionSelectorHandler<string> _languageSelectorHandler = new OptionSelectorHandler<string>();

        // Unit system (Metric/Imperial)
        [SerializeField]
        private LocalizedOptionSelector _unitSystemSelector = default;
        
        private GCU3AccessibilitySaveData _accessibilitySaveData = default;

        private void OnLanguageSelectionChanged(int index, string languageCode)
        {
            // Applies the choice right away; the save data picks it up from LanguageManager in
            // OnDisable.
            BaseSceneSingleton<LanguageManager>.Instance.ChangeLanguage(languageCode, true);
        }

        #region IOptionPanel

        protected override void Initialize()
        {
            _optionsSaveModule = TrueSingleton<GCU3.Save.GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>();

            _accessibilitySaveData = _optionsSaveModule.OptionsSaveData.AccessibilitySaveData;

            InitializeLanguagePanel();
            // The enum value is used directly as the selector index, so the selector's option
            // order must follow GCU3UnitSystem.
            _unitSystemSelector.Initialize((int)_accessibilitySaveData.CurrentUnitSystem);
        }

        private void OnDisable()
        {
            // Langage & units save

            if (_languageSelectorHandler != null)
            {
                _languageSelectorHandler.SelectionChanged -= OnLanguageSelectionChanged;
                _languageSelectorHandler.Delete();
                _languageSelectorHandler = null;
            }

            _accessibilitySaveData.SetUnitSystem((GCU3UnitSystem)_unitSystemSelector.CurrentIndex);
            // Saves the language LanguageManager is using rather than a selector index, since
            // every selection change has already been applied to it.
            _accessibilitySaveData.SetSelectedLanguage(BaseSceneSingleton<LanguageManager>.Instance.SelectedLanguageCode);

            _optionsSaveModule.TrySave();

            _optionsSaveModule = null;
            _accessibilitySaveData = null;
        }

        #endregion

        #region Private Methods

        private void InitializeLanguagePanel()
        {
            var languageCode = _accessibilitySaveData.SelectedLanguage;

            // A null or empty saved code means no language was stored yet, so the selector starts
            // on the current game language.
            if (string.IsNullOrEmpty(languageCode))
            {
                languageCode = BaseSceneSingleton<LanguageManager>.Instance.SelectedLanguageCode;
            }

            if (_languageSelectorHandler != null)
            {
                // Detaching from the old handler first stops it from still calling
                // OnLanguageSelectionChanged once the new one exists.
                _languageSelectorHandler.SelectionChanged -= OnLanguageSelectionChanged;
            }

            _languageSelectorHandler = new OptionSelectorHandler<string>(_languageSelector, ComputeCountryCodesList(_languageOptionSettingsList), languageCode, CountryCodeToLanguageTextFormater);

            _languageSelectorHandler.SelectionChanged += OnLanguageSelectionChanged;
        }

        /// <summary>
        /// Copies each CountryCode in the order of the settings list and keeps duplicates.
        /// </summary>
        private static IReadOnlyList<string> ComputeCountryCodesList(in IReadOnlyList<LanguageOptionSettings> languageOptionSettingsList)
        {
            List<string> countryCodeList = new List<string>();

            int lenght = languageOptionSettingsList.Count;
            for (int i = 0; i < lenght; i++)
            {
                LanguageOptionSettings languageOptionSettings = languageOptionSettingsList[i];

                countryCodeList.Add(languageOptionSettings.CountryCode);
            }

            return countryCodeList;
        }

        private string CountryCodeToLanguageTextFormater(string countryCode)
        {
            int length = _languageOptionSettingsList.Count;

            // Linear search: when codes repeat, the first matching entry's name is used, and an
            // unknown code gives an empty string.
            for (int i = 0; i < length; i++)
            {
                LanguageOptionSettings languageOptionSettings = _languageOptionSettingsList[i];
                if (languageOptionSettings.CountryCode == countryCode)
                {
                    return languageOptionSettings.LanguageNameLocalizedString.Text;
                }
            }

            return string.Empty;
        }

        #endregion
    }
}
