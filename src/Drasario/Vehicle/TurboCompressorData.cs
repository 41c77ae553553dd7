/*
 * Stores a turbo's low and high pressure coefficients and three transition times between normal,
 * high and low pressure. Clone copies all five values, and Equals compares the same five one by
 * one.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
	public class TurboCompressorData : IData
	{
		[DtdSerializeField] float _lowPressureCoefficient;
		public float LowPressureCoefficient => _lowPressureCoefficient;

		[DtdSerializeField] float _highPressureCoefficient;
		public float HighPressureCoefficient => _highPressureCoefficient;

		[DtdSerializeField] float _normalToHighPressureTime;
		public float NormalToHighPressureTime => _normalToHighPressureTime;

		[DtdSerializeField] float _highToLowPressureTime;
		public float HighToLowPressureTime => _highToLowPressureTime;

		[DtdSerializeField] float _lowToNormalPressureTime;
		public float LowToNormalPressureTime => _lowToNormalPressureTime;

		public void Clone(IData data)
		{
			// data must be a TurboCompressorData, or the as cast gives null and the first read
			// throws.
			var turbo = data as TurboCompressorData;
			_lowPressureCoefficient = turbo._lowPressureCoefficient;
			_highPressureCoefficient = turbo._highPressureCoefficient;
			_normalToHighPressureTime = turbo._normalToHighPressureTime;
			_highToLowPressureTime = turbo._highToLowPressureTime;
			_lowToNormalPressureTime = turbo._lowToNormalPressureTime;
		}

		public void OnPostDeserialize() { }

		/// <summary>
		/// float.Equals compares exactly, with no tolerance, and counts NaN as equal to NaN; the
		/// same null rule as Clone applies.
		/// </summary>
		public bool Equals(IData data)
		{
			var turbo = data as TurboCompressorData;
			if (!_lowPressureCoefficient.Equals(turbo._lowPressureCoefficient)
				|| !_highPressureCoefficient.Equals(turbo._highPressureCoefficient)
				|| !_normalToHighPressureTime.Equals(turbo._normalToHighPressureTime)
				|| !_highToLowPressureTime.Equals(turbo._highToLowPressureTime)
				|| !_lowToNormalPressureTime.Equals(turbo._lowToNormalPressureTime))
			{
				return false;
			}

			return true;
		}
	}
}
