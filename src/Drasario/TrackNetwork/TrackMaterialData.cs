using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
	#region TrackMaterialData Class

	/// <summary>
	/// Singular holder of a material manager.
	/// </summary>
	public class TrackMaterialData
	{
		/// <summary>
		/// TrackMaterialData
		/// </summary>
		/// <param name="material">This material asset.</param>
		/// <param name="materialName">The material's string identifier.</param>
        /// <param name="isGround">Whether the material corresponds to a Contact Ground or not.</param>
        /// <param name="frontAxleExtraLateralFrictionScale">The friction of the assets with this material.</param>
        /// <param name="frontAxleExtraLongitudinalFrictionScale">The friction of the assets with this material.</param>
        /// <param name="rearAxleExtraLateralFrictionScale">The friction of the assets with this material.</param>
        /// <param name="rearAxleExtraLongitudinalFrictionScale">The friction of the assets with this material.</param>
        /// <param name="minCurvatureRadius">The curvature radius under which the damping coefficient is equal to dampingCoefficientAtMinCurvatureRadius.</param>
		/// <param name="maxCurvatureRadius">The curvature radius above which the damping coefficient is equal to dampingCoefficientAtMaxCurvatureRadius.</param>
        /// <param name="dampingCoefficientAtMinCurvatureRadius">The damping coefficient applied at minCurvatureRadius.</param>
        /// <param name="dampingCoefficientAtMaxCurvatureRadius">The damping coefficient applied at maxCurvatureRadius.</param>
        /// <param name="dampingCoefficientBetween100And200Kmph">The damping coefficient applied for dampingCoefficientBetween100And200Kmph.</param>
        /// <param name="dampingCoefficientBetween50And100Kmph">The damping coefficient applied for dampingCoefficientBetween50And100Kmph.</param>
        /// <param name="dampingCoefficientBetweenBelow50Kmph">The damping coefficient applied for dampingCoefficientBetweenBelow50Kmph.</param>
        /// <param name="lateralDampingCoefficient">The lateral damping coefficient applied.</param>
        /// <param name="pitchOscillationAmplitudeAt200Kmph">The amplitude of the pitch oscillation applied at 200Kmph.</param>
        /// <param name="pitchOscillationFrequencyAt200Kmph">The frequency of the pitch oscillation applied at 200Kmph.</param>
        /// <param name="rollOscillationAmplitudeAt200Kmph">The amplitude of the roll oscillation applied at 200Kmph.</param>
        /// <param name="rollOscillationFrequencyAt200Kmph">The frequency of the roll oscillation applied at 200Kmph.</param>
        /// <param name="randomAmplitudeCoefficient">The amplitide of the random vibrations applied.</param>
        internal TrackMaterialData(Material material, string materialName, TrackMaterialCategory materialCategory,
			PhysicsMaterial physicsMaterial, bool isGround, bool isOffRoad, bool isPenalty, float frontAxleExtraLateralFrictionScale, float frontAxleExtraLongitudinalFrictionScale, float rearAxleExtraLateralFrictionScale,
			float rearAxleExtraLongitudinalFrictionScale, float minCurvatureRadius, float dampingCoefficientAtMinCurvatureRadius, float maxCurvatureRadius, float dampingCoefficientAtMaxCurvatureRadius, float dampingCoefficientBetween100And200Kmph, float dampingCoefficientBetween50And100Kmph, float dampingCoefficientBetweenBelow50Kmph, float lateralDampingCoefficient,
			float pitchOscillationAmplitudeAt200Kmph, float pitchOscillationFrequencyAt200Kmph, float rollOscillationAmplitudeAt200Kmph, float rollOscillationFrequencyAt200Kmph, float randomAmplitudeCoefficient
			)
		{
			_material = material;
			_materialName = materialName;
			_materialCategory = materialCategory;
			_physicsMaterial = physicsMaterial;
			_isGround = isGround;
			_isOffRoad = isOffRoad;
			_isPenalty = isPenalty;
			_frontAxleExtraLateralFrictionScale = frontAxleExtraLateralFrictionScale;
			_frontAxleExtraLongitudinalFrictionScale = frontAxleExtraLongitudinalFrictionScale;
			_rearAxleExtraLateralFrictionScale = rearAxleExtraLateralFrictionScale;
			_rearAxleExtraLongitudinalFrictionScale = rearAxleExtraLongitudinalFrictionScale;

			// Negative radii are clamped to 0 so the interpolation range never starts below zero.
			_minCurvatureRadius = Mathf.Max(0, minCurvatureRadius);
			_dampingCoefficientAtMinCurvatureRadius = dampingCoefficientAtMinCurvatureRadius;

			_maxCurvatureRadius = Mathf.Max(0, maxCurvatureRadius);
			_dampingCoefficientAtMaxCurvatureRadius = dampingCoefficientAtMaxCurvatureRadius;


			_dampingCoefficientBetween100And200Kmph = dampingCoefficientBetween100And200Kmph;
			_dampingCoefficientBetween50And100Kmph = dampingCoefficientBetween50And100Kmph;
			_dampingCoefficientBetweenBelow50Kmph = dampingCoefficientBetweenBelow50Kmph;

			_lateralDampingCoefficient = lateralDampingCoefficient;

			_pitchOscillationAmplitudeAt200Kmph = pitchOscillationAmplitudeAt200Kmph;
			_pitchOscillationFrequencyAt200Kmph = pitchOscillationFrequencyAt200Kmph;
			_rollOscillationAmplitudeAt200Kmph = rollOscillationAmplitudeAt200Kmph;
			_rollOscillationFrequencyAt200Kmph = rollOscillationFrequencyAt200Kmph;

			_randomAmplitudeCoefficient = randomAmplitudeCoefficient;
		}

		private Material _material;
		private string _materialName;
		private TrackMaterialCategory _materialCategory;
		private PhysicsMaterial _physicsMaterial;
		private bool _isGround;
		private bool _isOffRoad;
		private bool _isPenalty;

		private float _frontAxleExtraLateralFrictionScale;
		private float _frontAxleExtraLongitudinalFrictionScale;
		private float _rearAxleExtraLateralFrictionScale;
		private float _rearAxleExtraLongitudinalFrictionScale;

		private float _minCurvatureRadius;
		private float _dampingCoefficientAtMinCurvatureRadius;
		private float _maxCurvatureRadius;
		private float _dampingCoefficientAtMaxCurvatureRadius;

		private float _dampingCoefficientBetween100And200Kmph;
		private float _dampingCoefficientBetween50And100Kmph;
		private float _dampingCoefficientBetweenBelow50Kmph;

		private float _lateralDampingCoefficient;

		private float _pitchOscillationAmplitudeAt200Kmph;
		private float _pitchOscillationFrequencyAt200Kmph;
		private float _rollOscillationAmplitudeAt200Kmph;
		private float _rollOscillationFrequencyAt200Kmph;

		private float _randomAmplitudeCoefficient;


		/// <summary>
		/// Gets the material.
		/// </summary>
		public Material Material { get { return _material; } }
		/// <summary>
		/// Gets the materials string identifier.
		/// </summary>
		public string MaterialName { get { return _materialName; } }
		/// <summary>
		/// Gets the material TrackMaterialCategory.
		/// </summary>
		public TrackMaterialCategory MaterialCategory { get { return _materialCategory; } }
		/// <summary>
		/// Gets the material PhysicsMaterial.
		/// </summary>
		public PhysicsMaterial PhysicsMaterial { get { return _physicsMaterial; } }
		/// <summary>
		/// Gets whether the material corresponds to a Contact Ground or not.
		/// </summary>
		public bool IsGround { get { return _isGround; } }
		public bool IsOffRoad { get { return _isOffRoad; } }
		public bool IsPenalty { get { return _isPenalty; } }

		public float FrontAxleExtraLateralFrictionScale { get { return _frontAxleExtraLateralFrictionScale; } }
		public float FrontAxleExtraLongitudinalFrictionScale { get { return _frontAxleExtraLongitudinalFrictionScale; } }
		public float RearAxleExtraLateralFrictionScale { get { return _rearAxleExtraLateralFrictionScale; } }
		public float RearAxleExtraLongitudinalFrictionScale { get { return _rearAxleExtraLongitudinalFrictionScale; } }

		public float MinCurvatureRadius { get { return _minCurvatureRadius; } }
		public float DampingCoefficientAtMinCurvatureRadius { get { return _dampingCoefficientAtMinCurvatureRadius; } }
		public float MaxCurvatureRadius { get { return _maxCurvatureRadius; } }
		public float DampingCoefficientAtMaxCurvatureRadius { get { return _dampingCoefficientAtMaxCurvatureRadius; } }

		public float LateralDampingCoefficient { get { return _lateralDampingCoefficient; } }

		public float PitchOscillationAmplitudeAt200Kmph { get { return _pitchOscillationAmplitudeAt200Kmph; } }
		public float PitchOscillationFrequencyAt200Kmph { get { return _pitchOscillationFrequencyAt200Kmph; } }
		public float RollOscillationAmplitudeAt200Kmph { get { return _rollOscillationAmplitudeAt200Kmph; } }
		public float RollOscillationFrequencyAt200Kmph { get { return _rollOscillationFrequencyAt200Kmph; } }

		public float RandomAmplitudeCoefficient { get { return _randomAmplitudeCoefficient; } }


		/// <summary>
		/// Gets the damping coefficient from the average curvature radius in the next 15 meters.
		/// </summary>
		/// <param name="curvatureRadius">Average curvature radius in the next 15 meters.</param>
		/// <returns>Damping coefficient for the vehicles wheels.</returns>
		public float GetDampingCoefficientFromCurvatureRadius(float curvatureRadius)
		{
			// A coefficient of 0 or less at the minimum radius turns curvature off, and the
			// max-radius coefficient is then used for every radius.
			if (_dampingCoefficientAtMinCurvatureRadius > 0)
			{
				// The sign of the radius is dropped, so left and right curves damp the same way.
				// With min 10, max 110, 0.2 at min and 1.0 at max, a radius of -60 gives 0.6,
				// assuming the interval is mapped linearly.
				return Utils.ClampedIntervalLerp(Mathf.Abs(curvatureRadius), _minCurvatureRadius, _maxCurvatureRadius, _dampingCoefficientAtMinCurvatureRadius, _dampingCoefficientAtMaxCurvatureRadius);
			}
			else
			{
				return _dampingCoefficientAtMaxCurvatureRadius;
			}
		}


		/// <summary>
		/// Gets the damping coefficient from the longitudinalVelocity.
		/// </summary>
		/// <param name="longitudinalVelocity">The longitudinal velocity of the vehicle.</param>
		/// <returns>Damping coefficient for the vehicles wheels.</returns>
		public float GetDampingCoefficientFromVelocity(float longitudinalVelocity)
		{
            // Speed arrives in metres per second, so the band limits below are in km/h; 30 m/s is
            // 108 km/h and falls in the 100 to 200 band.
            var longitudinalVelocityInKmH = longitudinalVelocity * Constants.MpsToKmph;

            // Each lower bound is inclusive, so exactly 200 km/h uses the max-radius coefficient
            // and exactly 100 uses the 100 to 200 band.
            if (longitudinalVelocityInKmH >= 200)
			{
				return _dampingCoefficientAtMaxCurvatureRadius;
			}
			else if (longitudinalVelocityInKmH >= 100)
			{
				// -1 marks a band as unset, and an unset band falls back to the max-radius
				// coefficient. The check is exact float equality, so only -1 itself triggers it.
				if (_dampingCoefficientBetween100And200Kmph == -1)
				{
					return _dampingCoefficientAtMaxCurvatureRadius;
				}
				else
				{
					return _dampingCoefficientBetween100And200Kmph;
				}
			}
			else if (longitudinalVelocityInKmH >= 50)
			{
				if (_dampingCoefficientBetween50And100Kmph == -1)
				{
					return _dampingCoefficientAtMaxCurvatureRadius;
				}
				else
				{
					return _dampingCoefficientBetween50And100Kmph;
				}
			}
			else
			{
				// Negative speeds land in this lowest band, since no lower bound is checked here.
				if (_dampingCoefficientBetweenBelow50Kmph == -1)
				{
					return _dampingCoefficientAtMaxCurvatureRadius;
				}
				else
				{
					return _dampingCoefficientBetweenBelow50Kmph;
				}
			}
		}
	}
	#endregion

}
