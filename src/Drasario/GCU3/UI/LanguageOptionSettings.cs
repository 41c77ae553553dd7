using Drasario.Core.Localization;
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Option class to hold the resulting localization code of a language and it html string for its name
    /// </summary>
    [Serializable]
    public sealed class LanguageOptionSettings
    {
        // Public properties ================================================================

        #region Public properties

        /// <summary>
        /// Localized name of the language
        /// </summary>
        public LocalizedString LanguageNameLocalizedString => _languageNameLocalizedString;

        /// <summary>
        /// Country code of the language
        /// </summary>
        public string CountryCode => _countryCode;

        #endregion Public properties

        // Private Members ================================================================

        #region Private Members

        [SerializeField]
        private LocalizedString _languageNameLocalizedString = new LocalizedString();

        /// <summary>
        /// Defaults to an empty string, so callers should treat an empty code as unset rather than
        /// as a real language.
        /// </summary>
        [SerializeField]
        private string _countryCode = string.Empty;

        #endregion Private Members
    }
}
