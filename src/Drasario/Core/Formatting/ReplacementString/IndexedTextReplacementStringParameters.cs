/*
 * Pairs a text index with a key and a replacement string, and turns a list of these parameters
 * into IndexedTextToReplace entries. A parameter is valid only if the base check passes and its
 * index is not negative.
 */
using System.Collections.Generic;
using Drasario.Serialization;

namespace Drasario.Core.Formatting.ReplacementString
{
    public class IndexedTextReplacementStringParameters : ReplacementStringParameters
    {
        /// <summary>
        /// Filled in by DtdSerializeField serialization; the parameterless constructor leaves it at
        /// 0.
        /// </summary>
        [DtdSerializeField]
        private int _textIndex;

        public int TextIndex => _textIndex;

        public IndexedTextReplacementStringParameters()
        {

        }

        public IndexedTextReplacementStringParameters(int index, string key, IReplacementString replacementString):
            base(key, replacementString)
        {
            _textIndex = index;
        }

        public override bool IsValid()
        {
            if (!base.IsValid())
            {
                return false;
            }
            return _textIndex >= 0;
        }

        public static List<IndexedTextToReplace> GenerateIndexedTextToReplaceList(List<IndexedTextReplacementStringParameters> textReplacementList)
        {
            List<IndexedTextToReplace> indexedTextList = new List<IndexedTextToReplace>();
            int textListCount = textReplacementList.Count;
            for (int i = 0; i < textListCount; i++)
            {
                IndexedTextReplacementStringParameters textReplacementData = textReplacementList[i];
                // Entries with a negative index, a null or empty key, or no replacement string are
                // skipped without notice, so the result can be shorter than the input. ComputeText
                // runs once for each kept entry, in input order.
                if (textReplacementData.TextIndex < 0 || string.IsNullOrEmpty(textReplacementData.Key) || textReplacementData.ReplacementString == null)
                {
                    continue;
                }
                else
                {
                    indexedTextList.Add(new IndexedTextToReplace(textReplacementData.TextIndex, textReplacementData.Key, textReplacementData.ReplacementString.ComputeText()));
                }
            }
            return indexedTextList;
        }
    }

}
