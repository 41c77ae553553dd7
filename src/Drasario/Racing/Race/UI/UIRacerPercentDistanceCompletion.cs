/*
 * Shows race completion as a whole-number percentage in a TextMeshPro label. On each LateUpdate,
 * and when the race length first becomes known, it converts completion to an integer from 0 to
 * 100. The text is rewritten only when that integer changes, formatted into a reused string using
 * the current culture's positive-percent pattern.
 */
using Drasario.Core.UI;
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Drasario.Racing.Race.UI
{
	public class UIRacerPercentDistanceCompletion : IUIRacerDistanceCompletion, ISerializationCallbackReceiver
	{
		[SerializeField]
		private string _suffixString = "%";

		private string _percentageString;
		/// <summary>
		/// int.MinValue cannot match any clamped value, so the first update always writes the text.
		/// </summary>
		private int _lastValue = int.MinValue;
		[SerializeField]
		private TextMeshProUGUI _percentText;

		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
			// Seeds the reusable string with three placeholder characters followed by the suffix.
			_percentageString = new string($"XXX{_suffixString}".AsSpan());
		}

		protected override void CompletionInitialized()
		{
			UpdateUIIfNeeded();
		}

		protected override void OnDestroy()
		{
			_percentageString = null;
			base.OnDestroy();
		}

		private void LateUpdate()
		{
			UpdateUIIfNeeded();
		}

		private void UpdateUIIfNeeded()
		{
			// Truncates, then clamps the result, e.g. 0.526 gives 52 and 1.2 gives 100.
			var newValue = Mathf.Clamp((int)(GetCompletion() * 100.0f), 0, 100);
			if (newValue != _lastValue)
			{
				_lastValue = newValue;

				NoAllocStringHelper.FormatPositivePercentage(ref _percentageString, _lastValue, _suffixString, CultureInfo.CurrentCulture.NumberFormat.PercentPositivePattern);
				_percentText.text = _percentageString;
				_percentText.SetAllDirty();
			}
		}
	}
}
