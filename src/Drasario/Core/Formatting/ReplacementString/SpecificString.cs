/*
 * Replacement text that is a fixed configured string returned unchanged; it is always valid and
 * can be previewed.
 */
using Drasario.Serialization;

namespace Drasario.Core.Formatting.ReplacementString
{
	[Drasario.Common.MenuPath("Common/Specific String")]
	public class SpecificString : IReplacementString
	{
		[DtdSerializeField] 
		private string _string = "";
		
		public override bool CanPreview
		{
			get { return true; }
		}
		
		public override string ComputeText()
		{
			return _string;
		}

		public override bool IsValid()
		{
			return true;
		}
	}
}
