/*
 * Picks the localized CGU text for the current language from Unity Resources. GetCGUText reads the
 * current localization. GetBestCGUAsset loads every TextAsset in that language's folder, scores
 * each one by the platform and editor tags found in its name, and falls back to the plain
 * "CGUText-<language>" asset when no tag matches. The tag getters return "Steam" for the platform
 * and an empty editor tag.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Core.UI;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Localization;
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    public static class CGUFileTools
    {
        /// <summary>
        /// Member names are turned into strings and matched against asset names, so their spelling
        /// matters.
        /// </summary>
        public enum CGUPlatormTag
        {
            All,
            Switch2,
            PS5,
            XboxSeries,
            Steam,
            Epic
        }
    
        public enum CGUEditorTag
        {
            All,
            Dorvolia,
            SelroFen
        }

        public static string CGU_TEXT_FILENAME_PREFIX = "CGUText";
        public static string CGU_TEXT_DIRECTORY_NAME = "CGUTexts";
        
        /// <summary>
        /// Absolute path to the CGU text folder inside the project's Resources directory.
        /// </summary>
        public static string CGU_DIRECTORY_FILE_PATH = Application.dataPath + "/Resources/" + CGU_TEXT_DIRECTORY_NAME;

        public static string GetCGUText()
        {
            var currentLocalization = DatabaseManager.Instance.GetCatalog<LocalizationCatalog>().CurrentLocalization;
            if ( currentLocalization == null )
            {
                IDrasarioLogger.LogWarning<GCU3Tags.UI>( $"Could not get current localization in CGUModule" );
                // Returns a readable message rather than an empty string, so CGUMenu displays it
                // instead of treating the text as missing.
                return "Could not get current localization in CGUModule";
            }
            
            var textAsset = GetBestCGUAsset(currentLocalization);
            if ( textAsset == null )
            {
                // Empty means no asset was found, neither tagged nor plain.
                return string.Empty;
            }

            
            return textAsset.text;
        }

        private static TextAsset GetBestCGUAsset( Core.Localization.Localization currentLocalization )
        {
            var classicFileName = $"{CGU_TEXT_FILENAME_PREFIX}-{currentLocalization.LanguageCode}";
            // Loads from the Resources path "CGUTexts/<language code>", for example "CGUTexts/en".
            var textAssets = Resources.LoadAll<TextAsset>($"{CGU_TEXT_DIRECTORY_NAME}/{currentLocalization.LanguageCode}");
            
            TextAsset classicCGUAsset = null;
            foreach ( var textAsset in textAssets )
            {
                if ( textAsset.name == classicFileName )
                {
                    classicCGUAsset = textAsset;
                    break;
                }
            }
            
            List<string> cguNameTags = new List<string>();
            
            string platformTag = GetCurrentPlatformStringTag();
            if ( !string.IsNullOrEmpty( platformTag ) )
            {
                cguNameTags.Add( platformTag );
            }
            
            string editTag = GetCurrentEditorStringTag();
            if ( !string.IsNullOrEmpty( editTag ) )
            {
                cguNameTags.Add( editTag );
            }

            // With the current getters the platform tag is always present, so this shortcut is not
            // reached.
            if ( cguNameTags.Count == 0 )
            {
                return classicCGUAsset;
            }
            
            TextAsset bestCGUAsset = null;
            int currentWeight  = 0;
            
            foreach ( var textAsset in textAssets )
            {
                var weight = 0;

                for ( var index = 0 ; index < cguNameTags.Count ; index++ )
                {
                    var cguNameTag = cguNameTags[index];
                    if ( textAsset.name.IndexOf( cguNameTag, StringComparison.OrdinalIgnoreCase ) >= 0 )
                    {
                        // Earlier tags weigh more. With platform and editor tags, a platform match
                        // adds 2, an editor match adds 1, and both together give 3. Matching is a
                        // case-insensitive substring test, so "CGUText-en-steam" matches "Steam".
                        weight += cguNameTags.Count - index;
                    }
                }

                // The strict comparison keeps the first asset on ties, and assets with weight 0
                // are never picked.
                if ( weight > currentWeight )
                {
                    currentWeight = weight;
                    bestCGUAsset = textAsset;
                }
            }

            if ( bestCGUAsset != null )
            {
                return bestCGUAsset;
            }

            // May still be null when the folder has no plain asset.
            return classicCGUAsset;
        }

        private static string GetCurrentPlatformStringTag()
        {
            return CGUPlatormTag.Steam.ToString();
        }

        private static string GetCurrentEditorStringTag()
        {
            return string.Empty;
        }
    }
}
