/*
 * Shows the vehicle's TotalDistance as odometer digits, one text per digit, scaled by 0.01 and
 * truncated. LateUpdate reads the data module each frame, and UpdateMileage rewrites the per-digit
 * strings only when the value changes.
 */
using Drasario.GCU3.Actor;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public sealed class OdometerUI : UIRacerMetricsBehaviour, IRacerViewComponent
	{
		private const float METER_TO_HECTOMETER_FACTOR = 0.01f;
		[SerializeField, Tooltip("Order this list from last to first digit.")]
		private List<TextMeshProUGUI> _odometerUnits = new List<TextMeshProUGUI>();

		/// <summary>
		/// -1 never matches a non-negative reading, so the first update writes every digit.
		/// </summary>
		private int _lastMileage = -1;
		private GCU3VehicleActorDataModule _dataModule;
		private float _currentMileage;

		private List<string> _odometerUnitsStringList = new List<string>();

		protected override void RacerViewInitialized(RacerView racerView)
		{
			base.RacerViewInitialized(racerView);
			racerView.Racer.VehicleActor.TryGetFirstModule(out _dataModule);
			_odometerUnitsStringList = new List<string>();
			foreach (var unity in _odometerUnits)
			{
				_odometerUnitsStringList.Add(new StringBuilder("0").ToString());
			}
			UpdateMileage((int)_currentMileage);
		}

		protected override void OnDestroy()
		{
			_dataModule = null;
			if (_odometerUnitsStringList != null)
			{
				_odometerUnitsStringList.Clear();
				_odometerUnitsStringList = null;
			}
			base.OnDestroy();
		}

		private void LateUpdate()
		{
			_currentMileage = _dataModule != null ? _dataModule.TotalDistance : 0;
			UpdateMileage((int)(_currentMileage * METER_TO_HECTOMETER_FACTOR));
		}

		private unsafe void UpdateMileage(int mileage)
		{
			if (mileage == _lastMileage)
			{
				return;
			}

			int divisor = 1;
			for (int i = 0; i < _odometerUnits.Count; i++)
			{
				// Index 0 holds the lowest digit: for 1234 with three slots, divisors 1, 10 and
				// 100 give 4, 3 and 2, and the thousands digit is dropped.
				int digit = (mileage / divisor) % 10;
				// Writes the digit into the slot's own one-character string, which
				// RacerViewInitialized created separately for each slot.
				fixed (char* str = (_odometerUnitsStringList[i]))
				{
					*str = (char)('0' + digit);
				}
				_odometerUnits[i].SetText(_odometerUnitsStringList[i]);
				divisor *= 10;
			}

			_lastMileage = mileage;
		}
	}
}
