/*
 * Holds the regular, pause and HDR calibration options menus for other code to reach, and shows or
 * hides them together by switching its own GameObject on or off. IsShown uses activeInHierarchy,
 * so it stays false after Show while a parent object is inactive.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class OptionsMenusContainer : MonoBehaviour, IToggleableUI
	{
		[SerializeField]
		private OptionsMenu _optionsMenu = null;
		[SerializeField]
		private OptionsPauseMenu _optionsPauseMenu = null;
		[SerializeField]
		private OptionsHDRCalibrationMenu _optionsHDRCalibrationMenu = null;

		public bool IsShown => gameObject.activeInHierarchy;

		public OptionsMenu OptionsMenu => _optionsMenu;
		public OptionsPauseMenu OptionsPauseMenu => _optionsPauseMenu;

		public OptionsHDRCalibrationMenu OptionsHDRCalibrationMenu => _optionsHDRCalibrationMenu;

		public void Show()
		{
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}
	}
}
