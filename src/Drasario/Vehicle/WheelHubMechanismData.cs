/*
 * Describes one wheel hub: radius, spring and damper settings, bump-stop limits, slip thresholds
 * and tyre values. Clone copies the hub base plus the wheel's physics fields, while CloneHubData
 * copies only the base part. Critical damping comes from the spring stiffness and the load the
 * spring carries. Width and radius can be taken from the wheel's local bounds.
 */
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Vehicle
{
	public class WheelHubMechanismData : HubMechanismData
	{
		[DtdSerializeField] float _radius = 0.2f;
		public override float Radius => _radius;

		[DtdSerializeField] float _bumpDamping;
		public float BumpDamping => _bumpDamping;

		[DtdSerializeField] float _reboundDamping;
		public float ReboundDamping => _reboundDamping;

		[DtdSerializeField] float _maxDamperForce;
		public float MaxDamperForce => _maxDamperForce;

		[DtdSerializeField] float _maxNormalVelocity;
		public float MaxNormalVelocity => _maxNormalVelocity;

		[DtdSerializeField] float _springStiffnessAtRest;
		public float SpringStiffnessAtRest => _springStiffnessAtRest;

		[DtdSerializeField] float _lowerStop;
		public float LowerStop => _lowerStop;

		[DtdSerializeField] float _upperStop;
		public float UpperStop => _upperStop;

		[DtdSerializeField] float _upperStopStiffness;
		public float UpperStopStiffness => _upperStopStiffness;

		[DtdSerializeField] float _upperStopBumpDamping;
		public float UpperStopBumpDamping => _upperStopBumpDamping;

		[DtdSerializeField] float _upperStopReboundDamping;
		public float UpperStopReboundDamping => _upperStopReboundDamping;

		[DtdSerializeField] float _minAngularVelocityToSlip;
		public float MinAngularVelocityToSlip => _minAngularVelocityToSlip;

		[DtdSerializeField] float _minDriftCoefficientToSlipLaterally;
		public float MinDriftCoefficientToSlipLaterally => _minDriftCoefficientToSlipLaterally;

		[DtdSerializeField] float _minSlipRatioToSlipLongitudinally;
		public float MinSlipRatioToSlipLongitudinally => _minSlipRatioToSlipLongitudinally;

		// Tyre informations section for FFB
		[DtdSerializeField, Header("Informations for FFB")] float _pressureInBars = 2.0f;
		public float PressureInBars => _pressureInBars;

		[DtdSerializeField] float _aspectRatioInPercentage = 40.0f;
		public float AspectRatioInPercentage => _aspectRatioInPercentage;

		[DtdSerializeField] float _camberAngleInDeg = -1.5f;
		public float CamberAngleInDeg => _camberAngleInDeg;


		public override void Clone(IData data)
		{
			base.Clone(data);

			var wheelData = data as WheelHubMechanismData;
			_radius = wheelData._radius;
			_bumpDamping = wheelData._bumpDamping;
			_reboundDamping = wheelData._reboundDamping;
			_maxDamperForce = wheelData._maxDamperForce;
			_maxNormalVelocity = wheelData._maxNormalVelocity;
			_springStiffnessAtRest = wheelData._springStiffnessAtRest;
			_lowerStop = wheelData._lowerStop;
			_upperStop = wheelData._upperStop;
			_upperStopStiffness = wheelData._upperStopStiffness;
			_upperStopBumpDamping = wheelData._upperStopBumpDamping;
			_upperStopReboundDamping = wheelData._upperStopReboundDamping;
			_minAngularVelocityToSlip = wheelData._minAngularVelocityToSlip;
			_minDriftCoefficientToSlipLaterally = wheelData._minDriftCoefficientToSlipLaterally;
			_minSlipRatioToSlipLongitudinally = wheelData._minSlipRatioToSlipLongitudinally;
		}

		/// <summary>
		/// Copies only the HubMechanismData fields and leaves every wheel-specific value as it is.
		/// </summary>
		public void CloneHubData(IData data)
		{
			base.Clone(data);
		}

		public override void OnPreRemove()
		{
			base.OnPreRemove();
		}

		internal float ComputeCriticalDamping(float mass, float springForceAtRest)
		{
			// g is the vehicle's weight force and m is the share of mass the spring carries. With
			// mass 1000, gravity -9.81, springForceAtRest 2452.5 and stiffness 40000, g is 9810, m
			// is 250, and the result is 2*sqrt(10,000,000), about 6325. Zero gravity or zero mass
			// divides by zero and gives an infinite or NaN result.
			var g = Mathf.Abs(mass * UnityEngine.Physics.gravity.y);
			var m = mass * (springForceAtRest / g);
			return 2f * Mathf.Sqrt(SpringStiffnessAtRest * m);
		}

		internal void ApplyCriticalDamping(float mass, float springForceAtRest)
		{
			// Bump and rebound get the same value, so the damper acts the same in both directions.
			var criticalDamping = ComputeCriticalDamping(mass, springForceAtRest);
			_bumpDamping = criticalDamping;
			_reboundDamping = criticalDamping;
		}

		internal void UpdateWidth(Bounds wheelLocalBounds)
		{
			Width = wheelLocalBounds.size.x;
		}

		internal void UpdateRadius(Bounds wheelLocalBounds)
		{
			// extents.y is half the bounds height, and the 0.99 factor puts the radius just inside
			// it; for example, a height of 0.66 gives 0.3267.
			_radius = 0.99f * wheelLocalBounds.extents.y;
		}
	}
}
