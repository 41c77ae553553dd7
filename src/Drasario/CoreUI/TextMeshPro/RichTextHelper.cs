/*
 * Checks whether two strings of rich-text tags pair up, for example a prefix and a suffix wrapped
 * around text, and holds a serializable pair of such strings. The check works on the tag lists
 * GetTags returns for each string and consumes them until both are empty or a leftover shows a
 * mismatch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.CoreUI.TextMeshPro
{
    public static partial class RichTextHelper
    {
        /// <summary>
        /// Names tags that take no closing tag.
        /// </summary>
        public static readonly string[] NON_CLOSED_TAGS = new[]
        {
            "br",
        };

        public static bool DoOpeningTagsMatchClosingTags(string openingTagsText, string closingTagsText)
        {
            List<string> openingTags = GetTags(openingTagsText);
            List<string> closingTags = GetTags(closingTagsText);

            int numberOfOpeningTags = openingTags.Count;
            int numberOfClosingTags = closingTags.Count;

            // Two strings with no tags at all count as matching.
            if (numberOfOpeningTags == 0 && numberOfClosingTags == 0)
            {
                return true;
            }

            // Counts must agree before pairing: two opening tags against one closing tag fail
            // here.
            if (numberOfOpeningTags != numberOfClosingTags)
            {
                return false;
            }

            // Walks opening tags from last to first, removing each and the first closing tag equal
            // to "/" plus its name. Example: opening ["b", "i"] and closing ["/i", "/b"]: i
            // removes /i, b removes /b, both empty, true. Opening ["b"] with closing ["/i"]:
            // nothing matches, /i is left, false.
            for (int openingTagIndex = numberOfOpeningTags - 1; openingTagIndex >= 0; openingTagIndex--)
            {
                string openingTag = openingTags[openingTagIndex];
                int foundMatchingClosingTagIndex = closingTags.IndexOf("/" + openingTag);
                if (foundMatchingClosingTagIndex != -1)
                {
                    closingTags.RemoveAt(foundMatchingClosingTagIndex);
                }
                openingTags.RemoveAt(openingTagIndex);
            }

            // True only when every closing tag was consumed by some opening tag.
            return openingTags.Count == 0 && closingTags.Count == 0;
        }
    }

    /// <summary>
    /// Pair of opening and closing tag strings set in the inspector, both empty by default.
    /// </summary>
    [Serializable]
    public class RichTextTags
    {
        [SerializeField]
        private string _openingTags = string.Empty;
        [SerializeField]
        private string _closingTags = string.Empty;

        public string OpeningTags => _openingTags;
        public string ClosingTags => _closingTags;
    }
}
