/*
 * Holds the engineer counter display; Wallet.Initialize puts TextPrefix, the staff icon and a
 * space in front of the free engineer count its TextIncrementableValue shows.
 */
using UnityEngine;
using TMPro;

namespace Drasario.GCU3.UI
{
	[Drasario.Common.UseVisualElements]
	public class WalletEngineerElement : MonoBehaviour
	{
		#region Editor API

		[SerializeField]
		private string _textPrefix = string.Empty;
		/// <summary>
		/// COMPONENT         
		/// [TextIncrementableValue], handle visual display for the engineers
		/// </summary>
		[SerializeField]
		private TextIncrementableValue _textIncrementableValue = default;

		public string TextPrefix => _textPrefix;
		public TextIncrementableValue TextIncrementableValue => _textIncrementableValue;

		#endregion Editor API
	}
}
