using System.Collections.Generic;
using Drasario.Core.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
	/// <summary>
	/// A custom MenuPanel that takes its first selectable from whichever of its switched MenuPanels is active.
	/// </summary>
	public sealed class GCU3SwitcherMenuPanel : MenuPanel
	{
		[SerializeField]
		private List<MenuPanel> _switchedMenuPanels = new();

		/// <summary>
		/// Returns the first selectable of the first active panel in list order, or null when none
		/// is active. A null entry in the list throws.
		/// </summary>
		public override Selectable GetFirstSelectable()
		{
			foreach (MenuPanel switchedMenuPanel in _switchedMenuPanels)
			{
				if (switchedMenuPanel.isActiveAndEnabled) return switchedMenuPanel.GetFirstSelectable();
			}
			return null;
		}
	}
}
