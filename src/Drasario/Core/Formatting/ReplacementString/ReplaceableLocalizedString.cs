/*
 * Localized text paired with a list of key-to-replacement entries that ComputeText substitutes
 * into it.
 */
using System.Collections.Generic;

using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.Core.Formatting.ReplacementString
{
	public class ReplaceableLocalizedString
	{
		[DtdSerializeField]
		private LocalizedString _localizedString = new LocalizedString();
		
		[DtdSerializeField]
		private List<ReplacementStringParameters> _replacementStringList = new List<ReplacementStringParameters>();

		public ReplaceableLocalizedString() 
		{
		}

		public ReplaceableLocalizedString(LocalizedString localizedString, List<ReplacementStringParameters> replacementStringParameters)
		{
			_localizedString = localizedString;
			_replacementStringList = replacementStringParameters;
		}

		/// <summary>
		/// Replacements run in list order on the growing result, so text inserted by an earlier
		/// entry can be replaced by a later key, and every occurrence of a key is replaced. Entries
		/// with an empty key are skipped because string.Replace rejects an empty old value.
		/// </summary>
		public string ComputeText()
		{
			string result = _localizedString.Text;
			
			int count = _replacementStringList.Count;
			for(int i = 0; i < count; ++i) 
			{
				ReplacementStringParameters replacementString = _replacementStringList[i];
				if (string.IsNullOrEmpty(replacementString.Key))
				{
					continue;
				}
				result = result.Replace(replacementString.Key, replacementString.ComputeText());
			}
			return result;
		}
	}
}
