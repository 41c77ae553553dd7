/*
 * Input context for the HDR calibration menu: back is disabled, and a completed submit hold closes
 * the menu, but only while it is enabled.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
	using Core.UI;

	public sealed class OptionsHDRCalibrationMenuContext : MenuContext
	{
		public OptionsHDRCalibrationMenuContext(OptionsHDRCalibrationMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext, ActionFlags.UseSubmitHoldReady|ActionFlags.UseSubmit, OptionFlags.None)
		{
			IsUsingSubmitHoldReady = true;
			IsUsingBack = false;
		}

		protected override void _OnSubmitHoldReady(HoldEventData eventData)
		{
			base._OnSubmitHoldReady(eventData);

			IMenu menu = Handler as IMenu;
			if(menu.Enabled)
			{
				menu.Hide();
				return;
			}
		}
	}
}
