/*
 * Serializable pairing of an OptionSelector with its panel GameObject, both set in the Inspector
 * and exposed read-only.
 */
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	[Serializable]
	public sealed class OptionSelectorPanel
	{
		public OptionSelector OptionSelector => _optionSelector;
		[SerializeField]
		private OptionSelector _optionSelector;

		public GameObject Panel => _panel;
		[SerializeField]
		private GameObject _panel;
	}
}
