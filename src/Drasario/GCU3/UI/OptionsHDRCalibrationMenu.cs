/*
 * Lets the player set the HDR display's maximum brightness with a slider while the game is paused.
 * The slider moves in units of SliderStep, so its value times the step gives a 0 to 100 position
 * on BrightnessCurve, and the floored curve result is written to
 * HDROutputUtility.DisplayMaxBrightness. The starting value comes from the graphics save data, or
 * from the parameter default when there is none.
 */
using Drasario.CoreUI;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.Save;
using Drasario.Graphics;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Common;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI
{
	public sealed partial class OptionsHDRCalibrationMenu : IRefreshableEdgeBarsMenu<OptionsHDRCalibrationMenuContext>, IToggleableUI
	{
		#region Inspector Parameters
		[SerializeField] OptionsHDRCalibrationParameters _parameters;
		[SerializeField] Slider _hdrSlider;
		[SerializeField] GameObject _hdrContentContainer, _noHDRErrorContainer;
		#endregion
		
		#region Attributes
		GCU3GraphicsSaveData _saveData;
		GCU3GraphicsSaveModule _graphicsSaveModule;
		bool _needResumeGameAtHide;
		#endregion

		#region Method
		void OnValueChanged(float _ = 0f)
		{
			// Example: with step 0.5 and slider 120, the curve is evaluated at 60.
			HDROutputUtility.DisplayMaxBrightness = Mathf.FloorToInt(_parameters.BrightnessCurve.Evaluate(_hdrSlider.value * _parameters.SliderStep));
		}

		bool ToggleContentContainer()
		{
			bool isAvailable = HDROutputUtility.IsHDROutputAvailableAndEnabled;

			_hdrContentContainer.SetActive(isAvailable);
			_noHDRErrorContainer.SetActive(!isAvailable);

			return isAvailable;
		}

		public float GetSliderValue()
		{
			return _hdrSlider.value;
		}

		public void SetSliderValue(float value)
		{
			// The value test is done inside the function
			_hdrSlider.value = value;
			
			// We call the event by code because setting value won't call it
			OnValueChanged(value);
		}
		
		public override void Show()
		{
			base.Show();

			// Only a pause started here is remembered, so Hide does not resume a game that
			// something else had already paused.
			if(!PauseManager.Instance.IsPaused)
			{
				_needResumeGameAtHide = true;
				PauseManager.Instance.PauseGame();
			}

			// Load and set the HDR curve configuration
			if (ToggleContentContainer())
			{
				_hdrSlider.minValue = 0f;
				// With step 0.5 the slider runs from 0 to 200.
				_hdrSlider.maxValue = 100f / _parameters.SliderStep;
				_graphicsSaveModule = GCU3SaveStrategy.Instance.GetModule<GCU3GraphicsSaveModule>();
				_saveData = _graphicsSaveModule?.GraphicsSaveData;
				_hdrSlider.value = _saveData != null ? _saveData.HDRCurveTime : _parameters.InitialBrightnessSliderValue;
				OnValueChanged(0f); 
			}
			
			// The listener is added after the initial value is set, so that assignment raises
			// nothing and the explicit call above applies it.
			_hdrSlider.onValueChanged.AddListener(OnValueChanged);
		}
		
		public override void Hide()
		{
			_hdrSlider.onValueChanged.RemoveListener(OnValueChanged);

			if(PauseManager.HasInstance 
			   && PauseManager.Instance.IsPaused
			   && _needResumeGameAtHide)
			{
				_needResumeGameAtHide = false;
				PauseManager.Instance.ResumeGame();
			}

			base.Hide();
		}

		public void Initialize(in bool firstTimeConfiguration)
		{
			// Nothing to do
		}
		#endregion
	}
}
