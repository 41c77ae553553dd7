/*
 * Formats a number as currency text: the value is truncated to an int, paired with the
 * inspector-chosen currency type and handed to the shared currency formatter in the FrontEndReward
 * style.
 */
using UnityEngine;
using Drasario.GCU3.Tools;
using Drasario.GCU3.Game;
using Drasario.Core;

namespace Drasario.GCU3.UI
{
	[Drasario.Common.UseVisualElements]
	public sealed class CurrencyTextFormatter : ITextFormatter
	{
		#region Editor API

		/// <summary>
		/// Define with which currency type to format the value
		/// </summary>
		[SerializeField, UniqueIdLinker(typeof(CurrencyType))]
		private UniqueId _currencyType = UniqueId.Invalid;

		#endregion Editor API
		#region ITextFormatter IMPLEMENTATION

		public override string DoubleToText(double value)
		{
			// The (int) cast truncates toward zero, so 99.9 is shown as 99 credits.
			return GCU3StringFormattingHelper.FormatGCU3Currency(new GCU3Currency((int)value, _currencyType), Drasario.Game.CurrencyFormatStyle.FrontEndReward);
		}

		#endregion ITextFormatter IMPLEMENTATION
	}
}
