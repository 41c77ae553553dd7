/*
 * Wraps the output of RoundTextFormatter between two inspector strings, so rounding and the number
 * of decimals come from the base class settings.
 */
using System.Text;
using System.Globalization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class PrefixAndSuffixTextFormatter : RoundTextFormatter
	{
		#region Editor API

		[SerializeField]
		private string _prefix = string.Empty;
		[SerializeField]
		private string _suffix = string.Empty;

		#endregion Editor API
		#region ITextFormatter IMPLEMENTATION

		public override string DoubleToText(double value)
		{
			// For example, prefix "+", suffix " XP", two decimals and 3.14159 give "3.14" here and
			// "+3.14 XP" overall.
			string finalValue = base.DoubleToText(value);
			var stringBuilder = new StringBuilder();
			stringBuilder.Append(_prefix);
			stringBuilder.Append(string.Format(CultureInfo.DefaultThreadCurrentCulture, "{0:N0}", finalValue));
			stringBuilder.Append(_suffix);
			return stringBuilder.ToString();
		}

		#endregion ITextFormatter IMPLEMENTATION
	}
}
