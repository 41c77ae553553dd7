/*
 * Finds an addressable address for a bundle path. The format rules string holds one rule, or
 * several separated by ';'. Each rule is tried in order, and the first candidate address that
 * AddressablesHelper accepts is returned. If none is accepted, the result is an empty string, and
 * a warning is logged for each candidate that fails. Candidates are built in one static
 * StringBuilder shared by every call.
 */
using Drasario.Common.Quality.Debug;
using Drasario.Core.AddressablesHelpers;
using System.IO;
using System.Text;
using UnityEngine;

namespace Drasario.Game.Rendering
{
    public static class GraphicsQualityHelper
    {
        private static readonly char[] FORMATTING_FOLDER_SEPARATOR = { '/', '\\' };
        private const char FORMATTING_RULES_SEPARATOR = ';';

        private static StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// An empty rule, for example between ";;", produces the raw path with its trailing '/'
        /// removed, so it tests the unformatted path.
        /// </summary>
        public static string FormatSafeBundlePath(string rawBundlePath, string formatRules)
        {
            if (formatRules.IndexOf(FORMATTING_RULES_SEPARATOR) > -1)
            {
                string[] rules = formatRules.Split(FORMATTING_RULES_SEPARATOR);
                for (int ruleIndex = 0; ruleIndex < rules.Length; ruleIndex++)
                {
                    if (TryFindSafeBundlePath(rawBundlePath, rules[ruleIndex], out string safeBundlePath))
                    {
                        return safeBundlePath;
                    }
                }
            }
            else
            {
                if (TryFindSafeBundlePath(rawBundlePath, formatRules, out string safeBundlePath))
                {
                    return safeBundlePath;
                }
            }

            return string.Empty;
        }

        private static bool TryFindSafeBundlePath(string rawBundlePath, string formatRule, out string safeBundlePath)
        {
            _stringBuilder.Clear();
            _stringBuilder.Append(FormatBundlePath(rawBundlePath, formatRule));
            // Path.GetDirectoryName can return the platform separator, so backslashes are
            // normalised to '/' before the address check.
            _stringBuilder.Replace("\\", "/");

            string potentialSafeBundlePath = _stringBuilder.ToString();
            if (IsAddressableAddressValid(potentialSafeBundlePath))
            {
                safeBundlePath = potentialSafeBundlePath;
                return true;
            }
            else
            {
                safeBundlePath = string.Empty;
                return false;
            }
        }

        private static bool IsAddressableAddressValid(string assetAddress)
        {
            if (!AddressablesHelper.IsAddressableKeyValid(assetAddress))
            {
                QualityManagerLogger.Log($"Asset {assetAddress} not found as addressable", LogType.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the rule's segments from right to left and appends each one to the matching folder
        /// name of the path, counting from the end. For example, raw "A/B/C" with rule "X/Y" gives
        /// "A/BX/CY". "Y" joins "C" and is split off into the tag, then "X" joins "B". A rule with
        /// no separator, such as "XY", gives "A/B/CXY".
        /// </summary>
        private static string FormatBundlePath(string rawPath, string formatting)
        {
            // Without trimming, the first segment would follow the trailing slash and form a new
            // folder instead of suffixing the last one.
            string result = rawPath.TrimEnd('/');

            string tagName = string.Empty;
            int endIndex = formatting.Length - 1;
            int index = endIndex;
            while (index > 0)
            {
                index = formatting.LastIndexOfAny(FORMATTING_FOLDER_SEPARATOR, endIndex);

                string dir = formatting.Substring(index + 1, endIndex - index);
                if (!string.IsNullOrEmpty(dir))
                {
                    result += dir;
                }

                if (index != -1)
                {
                    string lastFolder = Path.GetFileName(result);
                    // Stops once the path has no folder name left to move into the tag.
                    if (string.IsNullOrEmpty(lastFolder))
                    {
                        break;
                    }
                    result = Path.GetDirectoryName(result);
                    tagName = Path.Combine(lastFolder, tagName);
                }

                // Moves the window to the text left of the separator just handled; the loop ends
                // when no separator remains at or after the start.
                endIndex = index - 1;
            }

            return Path.Combine(result, tagName);
        }
    }
}
