/*
 * Asset that turns the serialized credits tree into one rich-text string. The string is the
 * optional main title, then every named entry depth-first in list order, then the non-empty bottom
 * texts. Each line after the title is wrapped in the opening and closing tags chosen for its
 * hierarchy level, or in the bottom-text tags.
 */
using Drasario.Common;
using Drasario.CoreUI.TextMeshPro;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Drasario.GCU3.Game.Credits
{
	[System.Serializable]
	public class CreditsSettings : ScriptableObject
	{
        [SerializeField]
        private string _mainTitle = string.Empty;
        [SerializeField]
        private List<CompanyEntry> _companies = new List<CompanyEntry>();
        /// <summary>
        /// Indexed by the int value of CreditsHierarchyLevel, so it needs an element for every
        /// level that appears in the tree; otherwise the list indexer throws.
        /// </summary>
        [SerializeField]
        private List<RichTextTags> _hierarchyLevelsTagsList = new List<RichTextTags>();
        [SerializeField,TextArea]
        private List<string> _bottomTexts = new List<string>();
        [SerializeField]
        private RichTextTags _bottomTextsTags = new RichTextTags();

        public string GenerateCreditsText()
        {
            StringBuilder stringBuilder = new StringBuilder();
            
            // The title gets no leading newline and no tags; each later line starts with a
            // newline.
            if(!string.IsNullOrEmpty(_mainTitle))
            {
                stringBuilder.Append(_mainTitle);
            }

            AppendEntriesRecursively(ref stringBuilder, _companies);

            //Bottom texts
            int bottomTextsCount = _bottomTexts.Count;
            for(int textIndex = 0; textIndex < bottomTextsCount; ++textIndex)
            {
                if(!string.IsNullOrEmpty(_bottomTexts[textIndex]))
                {
                    //Always use the bottom texts tags for those
                    AppendTextLineWithTags(ref stringBuilder, _bottomTexts[textIndex], _bottomTextsTags);
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// An entry with an empty name adds no line, but its children are still visited. For
        /// example, Company "A" &gt; Department "" &gt; Category "Art" yields "\nA" and then
        /// "\nArt", each wrapped in the tags for its own level.
        /// </summary>
        private void AppendEntriesRecursively(ref StringBuilder sb, IEnumerable<ICreditsEntry> entries)
        {
            if(entries == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("Provided elements list is null");
                return;
            }

            foreach(var entry in entries)
            {
                if(!string.IsNullOrEmpty(entry.Name))
                {
                    AppendTextLineWithTags(ref sb, entry.Name, _hierarchyLevelsTagsList[(int)entry.HierarchyLevel]);
                }

                if(entry.HasInnerEntries)
                {
                    AppendEntriesRecursively(ref sb, entry.InnerEntries);
                }
            }
        }


        /// <summary>
        /// The newline goes before the text, so the output begins with a newline when there is no
        /// title and never ends with one.
        /// </summary>
        private void AppendTextLineWithTags(ref StringBuilder sb, string text, RichTextTags tags)
        {
            if(string.IsNullOrEmpty(text))
            {
                return;
            }

            sb.AppendLine();

            if(!string.IsNullOrEmpty(tags.OpeningTags))
            {
                sb.Append(tags.OpeningTags);
            }

            sb.Append(text);

            if(!string.IsNullOrEmpty(tags.ClosingTags))
            {
                sb.Append(tags.ClosingTags);
            }
        }
    }
}
