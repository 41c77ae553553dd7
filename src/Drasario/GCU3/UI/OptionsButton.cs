/*
 * Button callback that opens the options menu, always passing true for the first-time
 * configuration flag.
 */
using UnityEngine;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
	using CoreUI.Popup;
	
	public class OptionsButton : MonoBehaviour
	{
		#region Methods
		[Preserve]
		public void OnButtonPressed()
		{
			bool firstTimeConfig = true;
			OptionsMenuHelper.TryDisplayOptionsMenu(firstTimeConfig);
		}
		#endregion
	}
}
