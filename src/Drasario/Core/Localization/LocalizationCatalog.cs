/*
 * A catalog of all loaded language packs that tracks one selected code and answers string lookups
 * against the matching pack. LanguageManager validates a code and then calls SelectLanguage.
 * CurrentLocalization, GetString and HasString search Data for the selected code on each call,
 * returning null, empty or false when no pack has it.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Core.Localization
{
    using Common;
    using FileSystem;
    using UnityEngine;

    public class LocalizationCatalog : IConfigurationBuildableCatalog
		<LocalizationCatalog, LocalizationCatalogData, Localization, LocalizationCatalogConfiguration>
	{
		private enum Header
		{
			Id = 0,
			Context = 1,
			Desc = 2,
			Speaker = 3,
			MaxChar = 4
		};

		private List<string> _loadedLanguages;
		public List<string> LoadedLanguages {
			get {
				// The cached code list is rebuilt only when it is missing or its count differs
				// from the number of packs. It therefore reflects additions and removals, but not
				// a pack replaced by another one at the same count.
				if (_loadedLanguages == null || _loadedLanguages.Count != Data.Localizations.Count) {
					_loadedLanguages = new List<string>();
					foreach (var localization in Data.Localizations) {
						_loadedLanguages.Add(localization.LanguageCode);
					}
				}

				return _loadedLanguages;
			}
		}

		private string _selectedLanguageCode = "eng";
		public List<Localization> Localizations { 
			get { return Data.Localizations; } 
		}

		public string SelectedLanguageCode { get { return _selectedLanguageCode; } }

		public Localization CurrentLocalization {
			get {
				if (Data.HasLocalization(_selectedLanguageCode) == false) {
					// The warning is limited to play mode, so editor-time access stays quiet.
					if (Application.isPlaying) {
						Drasario.Common.Logger.LogWarning("Localization", "Requested language is not loaded (" + _selectedLanguageCode + ")");
					}

					return null;
				}

				return Data.GetLocalization(_selectedLanguageCode);
			}
		}

		public bool IsLoaded()
		{
			if (_selectedLanguageCode == null) {
				return false;
			}

			return HasLocalization(_selectedLanguageCode);
		}

		public bool RemoveLocalization(UniqueId uniqueId)
		{
			return Data.RemoveDescription(uniqueId);
		}

		public void SelectLanguage(string languageCode)

		{
			// Stores the code without checking it. An unknown code makes CurrentLocalization null
			// and string lookups return empty.
			_selectedLanguageCode = languageCode;
		}

		public bool HasLocalization(string language)
		{
			return Data.HasLocalization(language);
		}

		public Localization GetLocalization(string language)
		{
			return Data.GetLocalization(language);
		}

		public string GetString (string uniqueId)
		{
			if (CurrentLocalization == null) {
				return string.Empty;
			}

			return CurrentLocalization.GetString(uniqueId);
		}

		public bool HasString (string uniqueId)
		{
			if (CurrentLocalization == null) {
				return false;
			}

			return CurrentLocalization.HasString(uniqueId);
		}
	}
}
