/*
 * Grid selector menu whose methods do nothing and whose text lookup returns empty for any index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuGridSelectorMenu : MonoBehaviour
	{
		/// <summary>
		/// The only member here that keeps a value: a plain auto-property that reads back what was
		/// set, with no event raised.
		/// </summary>
		public int SelectedIndex { get; set; } 

		public event Action<int> ValueChanged { add { } remove { } }

		public void Init(List<string> values)
		{
		}

		public void SetIndexWithoutNotify(int index)
		{
		}

		public string GetTextFromIndex(int index)
		{
			return string.Empty;
		}

		public void DeleteItems()
		{
		}
	}
}
