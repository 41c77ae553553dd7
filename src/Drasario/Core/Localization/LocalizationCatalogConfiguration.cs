/*
 * Holds two editable tables for the localization catalog. The first holds language-code
 * remappings, which LanguageManager applies before checking a code against the loaded packs. The
 * second maps a three-letter code to a specific culture name, used when picking a CultureInfo.
 * Entries are added only through the TryAdd methods, which keep the first mapping for a key, while
 * static tables list default pairs.
 */
using System.Collections.Generic;

namespace Drasario.Core.Localization
{
	using Drasario.Common;
	using FileSystem;
	using Serialization;

	public class LocalizationCatalogConfiguration : IDescription
	{
		/// <summary>
		/// Maps a code to the one the packs use, so a device reporting "deu" is looked up as "ger".
		/// </summary>
		public static readonly Dictionary<string, string> DEFAULT_LANGUAGE_CODE_REMAPPING = new () {
			// german
			{"deu", "ger" },
			// czech
			{"ces", "cze" },
			// greek
			{"ell", "gre" },
			// french
			{"fre", "fra" },
			// dutch
			{"dut", "nld" },
			// portuguese
			{"por", "prt" }
		};

		public static readonly Dictionary<string, string> DEFAULT_CULTURE_REMAPPING = new () {
			// arabic
			{ "ara", "ar-EG" }
		};

		#region Fields
		/// <summary>
		/// Both instance tables start empty and are separate from the static defaults.
		/// </summary>
		[DtdSerializeField]
		private Dictionary<string, string> _languageCodeRemappings = new ();
		[DtdSerializeField]
		private Dictionary<string, string> _specificCultureRemappings = new();
		#endregion

		#region Accessors

		public IReadOnlyDictionary<string, string> LanguageCodeRemappings {
			get { return _languageCodeRemappings; }
		}

		public IReadOnlyDictionary<string, string> SpecificCultureRemappings {
			get { return _specificCultureRemappings; }
		}

		#endregion

		#region Public Methods
		/// <summary>
		/// Rejects a key that already has a mapping by logging the existing target and returning
		/// false, so Dictionary.Add never sees a duplicate. The same rule applies to culture
		/// remappings.
		/// </summary>
		public bool TryAddNewLanguageCodeRemapping(string languageCode, string overrideCode)
		{
			if (_languageCodeRemappings.ContainsKey(languageCode)) {
				IDrasarioLogger.LogError<CoreTags.Localizations>(GetType().Name, "Configuration already contains a remapping for " + languageCode + " - " + _languageCodeRemappings[languageCode]);
				return false;
			}

			_languageCodeRemappings.Add(languageCode, overrideCode);

			return true;
		}

		public bool TryAddNewSpecifcCultureRemapping(string threeLetterISOCode, string specificOverride)
		{
			if (_specificCultureRemappings.ContainsKey(threeLetterISOCode)) {
				IDrasarioLogger.LogError<CoreTags.Localizations>(GetType().Name, "Configuration already contains a culture remapping for " + threeLetterISOCode + " - " + _specificCultureRemappings[threeLetterISOCode]);
				return false;
			}

			_specificCultureRemappings.Add(threeLetterISOCode, specificOverride);

			return true;
		}
		#endregion
	}
}
