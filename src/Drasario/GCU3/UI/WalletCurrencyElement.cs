/*
 * Pairs a currency type with the TextIncrementableValue that shows its amount; Wallet finds
 * elements by comparing CurrencyTypeUniqueId with incoming currency ids and uses only the first
 * match.
 */
using Drasario.Core;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	[Drasario.Common.UseVisualElements]
	public class WalletCurrencyElement : MonoBehaviour
	{
		#region Editor API

		[SerializeField, UniqueIdLinker(typeof(CurrencyType))]
		private UniqueId _currencyTypeUniqueId = UniqueId.Invalid;
		/// <summary>
		/// COMPONENT         
		/// [TextIncrementableValue], handle visual display for the currency
		/// </summary>
		[SerializeField]
		private TextIncrementableValue _textIncrementableValue = default;

		public UniqueId CurrencyTypeUniqueId => _currencyTypeUniqueId;
		public TextIncrementableValue TextIncrementableValue => _textIncrementableValue;

		#endregion Editor API
	}
}
