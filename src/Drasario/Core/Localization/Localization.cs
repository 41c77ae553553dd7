/*
 * Holds one language pack: its names, its code, its contexts and a table from string id to
 * translated text. The table is filled through serialization or the Strings dictionary. GetString
 * looks an id up in this table and then in the placeholder database before giving up.
 */
using System.Collections.Generic;

namespace Drasario.Core.Localization
{
    using Drasario.Serialization;
    using FileSystem;
    using Drasario.Common;

    public class Localization : IDescription
    {
        [DtdSerializeField]
        private string _languageName = "none";
        [DtdSerializeField]
        private string _localizedName = "none";
        [DtdSerializeField]
        private string _languageCode = "none";
        [DtdSerializeField]
        private List<string> _contexts;
        [DtdSerializeField]
        private Dictionary<string, string> _strings = new ();

        #region Accessors

        public string LanguageName
        {
            get => _languageName;
            set => _languageName = value;
        }

        public string LocalizedName
        {
            get => _localizedName;
            set => _localizedName = value;
        }

        public string LanguageCode
        {
            get => _languageCode;
            set => _languageCode = value;
        }

        public List<string> Contexts
        {
            get => _contexts;
            set => _contexts = value;
        }

        public int StringCount => _strings.Count;

        public Dictionary<string, string> Strings => _strings;
        #endregion

        #region Constructor
        public Localization() { }

        public Localization(string languageCode)
        {
            _languageCode = languageCode;
        }
        #endregion

        public void ClearLocalizedStrings()
        {
            _strings.Clear();
        }

        /// <summary>
        /// Looks in this pack's table first, then in PlaceholderLocalizationStringsDatabase. An id
        /// found in neither logs a warning and returns an empty string.
        /// </summary>
        public string GetString (string uniqueId)
        {
            if (_strings.ContainsKey(uniqueId)) {
                return _strings[uniqueId];
            }

            if (PlaceholderLocalizationStringsDatabase.Instance.Contains(uniqueId)) {
                return PlaceholderLocalizationStringsDatabase.Instance.GetString(uniqueId);
            }

            Logger.LogWarning("Localization", "Localized string with id " + uniqueId + " not present in this Localization.");

            return string.Empty;
        }

        /// <summary>
        /// Checks only this pack's table, so it can return false for an id that GetString still
        /// resolves from the placeholder database.
        /// </summary>
        public bool HasString (string uniqueId)
        {
            return _strings.ContainsKey(uniqueId);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
