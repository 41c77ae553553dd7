/*
 * Replacement text taken from a localized string; it is valid only when that string has a
 * non-empty identifier, and it yields an empty string when the string is null.
 */
using Drasario.Serialization;
using Drasario.Core.Localization;

namespace Drasario.Core.Formatting.ReplacementString
{
	[Drasario.Common.MenuPath("Common/Localized String")]
	public class SpecificLocalizedString : IReplacementString
	{
		[DtdSerializeField] 
		private LocalizedString _localizedString = new LocalizedString();

		public override string ComputeText()
		{
			if(_localizedString == null) return string.Empty;
			return _localizedString.Text;
		}
		
		
		public override bool IsValid()
		{
			return _localizedString != null && 
				   !string.IsNullOrEmpty(_localizedString.Identifier);
		}
	}
}
