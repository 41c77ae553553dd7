/*
 * A serializable pair that LanguageManager uses to swap one language code for another after
 * remapping. Both strings default to empty and are exposed read-only, so their values come only
 * from serialized data.
 */
using System;
using UnityEngine;

namespace Drasario.Core.Localization
{
    [Serializable]
    public class LanguageOverride
    {
        #region Fields
        [SerializeField]
        private string _originalLanguage = string.Empty;
        [SerializeField]
        private string _replacementLanguage = string.Empty;
        #endregion

        #region Accessors
        public string OriginalLanguage
        {
            get { return _originalLanguage; }
        }

        public string ReplacementLanguage
        {
            get { return _replacementLanguage; }
        }
        #endregion
    }
}
