/*
 * Holds per-entry gearbox settings: an efficiency defaulting to 1, up and down shift times, and a
 * list of gear ratios. The container interpolates any of these between two neighbouring entries
 * that ComputeIndexAndRatio chooses for a given level.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
	public class GearBoxMechanismParamsData : IParamsData<GearBoxMechanismParamsData>
	{
		[DtdSerializeField] DtdObscuredFloat _efficiency = (DtdObscuredFloat)1.0f;
		public float Efficiency => _efficiency;

		[DtdSerializeField] float _shiftTimeDown;
		public float ShiftTimeDown => _shiftTimeDown;

		[DtdSerializeField] float _shiftTimeUp;
		public float ShiftTimeUp => _shiftTimeUp;

		[DtdSerializeField] List<float> _ratios = new List<float>(12);
		public List<float> Ratios => _ratios;


		public override void Clone(GearBoxMechanismParamsData paramsData)
		{
			base.Clone(paramsData);
			_efficiency = paramsData._efficiency;
			// Clear and AddRange keep this instance's own list, so the ratios are copied and never
			// shared with the source.
			_ratios.Clear();
			_ratios.AddRange(paramsData._ratios);
			_shiftTimeDown = paramsData._shiftTimeDown;
			_shiftTimeUp = paramsData._shiftTimeUp;
		}

		public override void OnPostDeserialize() { }
		public override void CreateNativeCurves() { }
		public override void Dispose() { }
	}

	public class GearBoxMechanismParamsDataContainer : ParamsDataContainer<GearBoxMechanismParamsData>
	{
		internal float ComputeEfficiency(float level)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).Efficiency, GeParamsData(nextIndex).Efficiency, ratio);
		}

		internal float ComputeShiftTimeDown(float level)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).ShiftTimeDown, GeParamsData(nextIndex).ShiftTimeDown, ratio);
		}

		internal float ComputeShiftTimeUp(float level)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).ShiftTimeUp, GeParamsData(nextIndex).ShiftTimeUp, ratio);
		}

		/// <summary>
		/// i must be a valid gear index in both entries' Ratios lists, or the indexer throws; for
		/// example, ratios 3.2 and 3.0 at a ratio of 0.25 give 3.15.
		/// </summary>
		internal float ComputeRatio(float level, int i)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).Ratios[i], GeParamsData(nextIndex).Ratios[i], ratio);
		}
	}
}
