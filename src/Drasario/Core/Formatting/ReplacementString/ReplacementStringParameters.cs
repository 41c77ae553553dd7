/*
 * Binds a placeholder key to an IReplacementString that produces its text. Static helpers apply a
 * list of these bindings either to a LocalizedTextMeshPro or to a LocalizedString's text.
 */
using System.Text;
using System.Collections.Generic;

using Drasario.Core.UI;
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.Core.Formatting.ReplacementString
{
	public class ReplacementStringParameters
	{
		/// <summary>
		/// Shared by every ReplaceStrings call, which clears it first, so those calls must not
		/// overlap.
		/// </summary>
		private static StringBuilder _stringBuilder = new StringBuilder();

		[DtdSerializeField]
		private IReplacementString _replacementString;
		
		[DtdSerializeField]
		private string _key = string.Empty;

		public ReplacementStringParameters(){}

		public ReplacementStringParameters(string key)
		{
			_key = key;
		}

		public ReplacementStringParameters(string key, IReplacementString replacementString)
		{
			_key = key;
			_replacementString = replacementString;
		}

		public string Key
		{
			get { return _key; }
		}

		public IReplacementString ReplacementString
		{
			get { return _replacementString; }
		}
		
		/// <summary>
		/// A missing replacement yields an empty string, so the key is removed from the text rather
		/// than left in place.
		/// </summary>
		public string ComputeText()
		{
			if(_replacementString == null) return string.Empty;
			return _replacementString.ComputeText();
		}

		/// <summary>
		/// Valid only with a non-empty key and a replacement that is itself valid.
		/// </summary>
		public virtual bool IsValid()
		{
			return !string.IsNullOrEmpty(_key) && 
				   _replacementString != null && _replacementString.IsValid();
		}
		
		/// <summary>
		/// Hands each key and its computed text to the text component in list order.
		/// </summary>
		public static void AddReplacementStrings(LocalizedTextMeshPro localizedTextMeshPro, List<ReplacementStringParameters> replacementStringList)
		{
			int length = replacementStringList.Count;
			for(int i = 0; i < length; ++i)
			{
				ReplacementStringParameters rsp = replacementStringList[i];
				localizedTextMeshPro.AddReplacementString(rsp.Key, rsp.ComputeText());
			}
		}
		
		/// <summary>
		/// Each key is replaced everywhere in the builder in list order, so later keys also apply
		/// to text inserted by earlier ones.
		/// </summary>
		public static string ReplaceStrings(LocalizedString localizedString, List<ReplacementStringParameters> replacementStringList)
		{
			_stringBuilder.Clear();
			_stringBuilder.Append(localizedString.Text);
			
			int length = replacementStringList.Count;
			for(int i = 0; i < length; ++i)
			{
				ReplacementStringParameters rsp = replacementStringList[i];
				_stringBuilder.Replace(rsp.Key, rsp.ComputeText());
			}
			return _stringBuilder.ToString();
		}
	}
}
