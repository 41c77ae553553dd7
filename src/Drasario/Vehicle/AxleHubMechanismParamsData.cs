/*
 * Stores three friction scales per parameter entry, each defaulting to 1, and a container that
 * blends two neighbouring entries by a level. Each Compute method gets two indices and a ratio
 * from ComputeIndexAndRatio, then linearly interpolates the chosen scale between those entries.
 */
using Drasario.Common;
using Drasario.Serialization;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
	public class AxleHubMechanismParamsData : IParamsData<AxleHubMechanismParamsData>
	{
		[DtdSerializeField] DtdObscuredFloat _lateralFrictionScale = (DtdObscuredFloat)1.0f;
		public float LateralFrictionScale => _lateralFrictionScale;

		[DtdSerializeField] DtdObscuredFloat _longitudinalFrictionScale = (DtdObscuredFloat)1.0f;
		public float LongitudinalFrictionScale => _longitudinalFrictionScale;

		[DtdSerializeField] DtdObscuredFloat _brakingFrictionScale = (DtdObscuredFloat)1.0f;
		public float BrakingFrictionScale => _brakingFrictionScale;

		public override void Clone(AxleHubMechanismParamsData data)
		{
			base.Clone(data);
			_lateralFrictionScale = data._lateralFrictionScale;
			_longitudinalFrictionScale = data._longitudinalFrictionScale;
			_brakingFrictionScale = data._brakingFrictionScale;
		}

		public override void OnPostDeserialize()
		{
			// The object cast makes this a plain reference null check; when no braking scale was
			// loaded, it falls back to 1.
			if ((object)_brakingFrictionScale == null)
			{
				_brakingFrictionScale = (DtdObscuredFloat)1.0f;
			}
		}

		public override void CreateNativeCurves() { }
		public override void Dispose() { }
	}

	public class AxleHubMechanismParamsDataContainer : ParamsDataContainer<AxleHubMechanismParamsData>
	{
		internal float ComputeLateralFrictionScale(float level)
		{
			// With entries 1.0 and 1.2 and a ratio of 0.5, the result is 1.1; a ratio of 0 returns
			// the first entry unchanged.
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).LateralFrictionScale, GeParamsData(nextIndex).LateralFrictionScale, ratio);
		}

		internal float ComputeLongitudinalFrictionScale(float level)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).LongitudinalFrictionScale, GeParamsData(nextIndex).LongitudinalFrictionScale, ratio);
		}

		internal float ComputeBrakingFrictionScale(float level)
		{
			ComputeIndexAndRatio(level, out var index, out var nextIndex, out var ratio);
			return math.lerp(GeParamsData(index).BrakingFrictionScale, GeParamsData(nextIndex).BrakingFrictionScale, ratio);
		}
	}
}
