/*
 * Replacement text that renders the configured rank as a localized ordinal; it can be previewed,
 * and a rank is valid only when above zero.
 */
using Drasario.Serialization;
using Drasario.Core.Localization;

namespace Drasario.Core.Formatting.ReplacementString
{
	[Drasario.Common.MenuPath("Common/Formated Rank")]
	public class FormatedRank : IReplacementString
	{
		[DtdSerializeField] 
		private int _rank = 1;

		public override bool CanPreview
		{
			get { return true; }
		}

		public override string ComputeText()
		{
			return LocalizationTools.FormatOrdinal(_rank, null);
		}

		public override bool IsValid()
		{
			return _rank > 0;
		}
	}
}
