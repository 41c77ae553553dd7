/*
 * Stores the localization catalog's language packs and finds one by its LanguageCode, using a
 * linear scan that stops at the first match.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Core.Localization
{
    using Common;
    using FileSystem;
    using Serialization;

    [Serializable]
    public class LocalizationCatalogData : IConfigurationDatabaseData
		<Localization, LocalizationCatalogConfiguration, LocalizationCatalog>
	{
		public List<Localization> Localizations {
			get { return Descriptions; }
		}

		/// <summary>
		/// Returns the first pack whose code equals the argument exactly (the comparison is
		/// case-sensitive), or null when none does.
		/// </summary>
		public Localization GetLocalization(string languageCode)
		{
			var localization = Descriptions;

			for (int i = 0; i < Descriptions.Count; i++) {
				if (localization[i].LanguageCode == languageCode) {
					return localization[i];
				}
			}

			return null;
		}

		public bool HasLocalization(string languageCode)
		{
			for (int i = 0; i < Descriptions.Count; i++) {
				if (Descriptions[i].LanguageCode == languageCode) {
					return true;
				}
			}

			return false;
		}
	}
}
