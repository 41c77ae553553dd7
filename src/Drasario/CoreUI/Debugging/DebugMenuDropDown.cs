/*
 * Drop-down widget that holds no state: the label and selected item read empty, the index reads 0,
 * and every setter and item method discards its input.
 */
using Drasario.Common;
using System.Collections.Generic;
using UnityEngine.Events;

namespace Drasario.CoreUI.Debugging
{
	public class DebugMenuDropDown : IDebugMenuDropDown
	{
		/// <summary>
		/// Never assigned, so it returns null.
		/// </summary>
		public override UnityEvent<int> OnValueChanged { get; }
		public override string Label => string.Empty;
		public override string SelectedItem { get => string.Empty; set { } }
		public override int SelectedItemIndex { get => 0; set { } }

		public override void Init(string label, List<string> values)
		{
		}
		public override void AddItem(string value)
		{
		}
		public override void AddItems(List<string> values)
		{
		}
		public override void ClearOptions()
		{
		}
	}
}
