/*
 * Asset holding the HDR calibration tuning read by OptionsHDRCalibrationMenu: the brightness curve
 * over a 0 to 100 range and the slider step that scales slider values onto it.
 */
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class OptionsHDRCalibrationParameters : ScriptableObject
	{
		#region Inspector Parameters
		[SerializeField] AnimationCurve _brightnessCurve = new AnimationCurve();
		
		[Tooltip("IMPORTANT ! If you change this value, also change the \"coefficient\" variable in the GCU3SliderValue of your slider prefab")]
		[SerializeField] float _sliderStep = 0.5f;
		#endregion

		#region Properties

		public AnimationCurve BrightnessCurve => _brightnessCurve;

		public float InitialBrightnessSliderValue => _initialBrightnessSliderValue;

		public float SliderStep => _sliderStep;
		#endregion

		#region Attributes
		/// <summary>
		/// Given in slider units, not curve units.
		/// </summary>
		[SerializeField] float _initialBrightnessSliderValue;
		#endregion
	}
}
