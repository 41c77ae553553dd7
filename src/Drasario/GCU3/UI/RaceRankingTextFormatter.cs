/*
 * Turns a race position into localized ordinal text after truncating the value to an int, so 3.7
 * is ranked as 3.
 */
using Drasario.Core.Localization;

namespace Drasario.GCU3.UI
{
	public sealed class RaceRankingTextFormatter : ITextFormatter
	{
		#region ITextFormatter IMPLEMENTATION

		public override string DoubleToText(double value)
		{
			return LocalizationTools.FormatOrdinal((int)value);
		}

		#endregion ITextFormatter IMPLEMENTATION
	}
}
