/*
 * Describes one axle: its Y and Z placement, a width, a single WheelHubMechanismData used for both
 * sides, friction-scale parameters and three AnimationCurves. Each curve has a NativeCurve
 * companion that CreateNativeCurves builds from it and OnPreRemove disposes, so the native copies
 * exist only between those two calls. OnPostDeserialize fills in a braking curve when none was
 * loaded. ComputeWheelHotspotLocalPosition mirrors one hotspot position to either side using
 * Width.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;
using Assert = UnityEngine.Assertions.Assert;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
	[Serializable]
	public class AxleHubMechanismData : HubMechanismData
	{
		[DtdSerializeField] float _localPositionZ;
		public float LocalPositionZ => _localPositionZ;

		[DtdSerializeField] float _localPositionY;
		public float LocalPositionY => _localPositionY;

		[DtdSerializeField] Vector3 _localEulerAngles = Vector3.zero;
		public Vector3 LocalEulerAngles => _localEulerAngles;

		[DtdSerializeField] WheelHubMechanismData _wheelData = new WheelHubMechanismData();

		[HideInInspector, DtdSerializeField] AxleHubMechanismParamsData _startParamsData = new AxleHubMechanismParamsData();
		[HideInInspector, DtdSerializeField] AxleHubMechanismParamsData _endParamsData = new AxleHubMechanismParamsData();

		[DtdSerializeField] protected AxleHubMechanismParamsDataContainer _paramsDataContainer = new AxleHubMechanismParamsDataContainer();

		[DtdSerializeField] AnimationCurve _lateralFrictionCurve = new AnimationCurve();
		public AnimationCurve LateralFrictionCurve => _lateralFrictionCurve;
		private NativeCurve _lateralFrictionCurveNative;
		public NativeCurve LateralFrictionCurveNative => _lateralFrictionCurveNative;

		[DtdSerializeField] AnimationCurve _longitudinalFrictionCurve = new AnimationCurve();
		public AnimationCurve LongitudinalFrictionCurve => _longitudinalFrictionCurve;
		private NativeCurve _longitudinalFrictionCurveNative;
		public NativeCurve LongitudinalFrictionCurveNative => _longitudinalFrictionCurveNative;

		[DtdSerializeField] AnimationCurve _brakingSlipRatioCurve;
		public AnimationCurve BrakingSlipRatioCurve => _brakingSlipRatioCurve;
		private NativeCurve _brakingSlipRatioCurveNative;
		public NativeCurve BrakingSlipRatioCurveNative => _brakingSlipRatioCurveNative;

		[DtdSerializeField] float _brakingSlipRatioCurveMinVelocityInKmph;
		public float BrakingSlipRatioCurveMinVelocityInKmph => _brakingSlipRatioCurveMinVelocityInKmph;

		public WheelHubMechanismData WheelData => _wheelData;
		/// <summary>
		/// The wheel radius comes from the shared wheel data; the axle keeps no radius of its own.
		/// </summary>
		public override float Radius => _wheelData.Radius;
		public float LateralFrictionCurveMaxValue => _lateralFrictionCurve.GetMaxValue();

		public AxleHubMechanismParamsDataContainer ParamsDataContainer => _paramsDataContainer;

		/// <summary>
		/// data must be an AxleHubMechanismData, or the as cast yields null and the first field
		/// read throws. Curves are rebuilt from the source's keys, which AnimationCurve.keys
		/// returns as a copy, so editing this instance's curves leaves the source unchanged.
		/// </summary>
		public override void Clone(IData data)
		{
			base.Clone(data);
			var axleHubData = data as AxleHubMechanismData;
			_localPositionZ = axleHubData._localPositionZ;
			_localPositionY = axleHubData._localPositionY;
			_localEulerAngles = axleHubData._localEulerAngles;
			_brakingSlipRatioCurveMinVelocityInKmph = axleHubData._brakingSlipRatioCurveMinVelocityInKmph;
			_wheelData.Clone(axleHubData._wheelData);
			_paramsDataContainer.Clone(axleHubData._paramsDataContainer);
			_lateralFrictionCurve = new AnimationCurve(axleHubData._lateralFrictionCurve.keys);
			_longitudinalFrictionCurve = new AnimationCurve(axleHubData._longitudinalFrictionCurve.keys);
			_brakingSlipRatioCurve = new AnimationCurve(axleHubData._brakingSlipRatioCurve.keys);
			_lateralFrictionCurveNative = axleHubData._lateralFrictionCurveNative;
			_longitudinalFrictionCurveNative = axleHubData._longitudinalFrictionCurveNative;
			_brakingSlipRatioCurveNative = axleHubData._brakingSlipRatioCurveNative;
		}

		public override void OnPostDeserialize()
		{
			base.OnPostDeserialize();

			_paramsDataContainer.OnPostDeserialize();

			// A missing or empty braking curve is replaced by a one-key curve, which evaluates to
			// that key's value at every time.
			if (_brakingSlipRatioCurve == null || _brakingSlipRatioCurve.length == 0)
			{
				_brakingSlipRatioCurve =
					new AnimationCurve(new Keyframe(0.0f, -0.043f));
			}
		}

		public override void OnPreRemove()
		{
			_lateralFrictionCurveNative.Dispose();
			_longitudinalFrictionCurveNative.Dispose();
			_brakingSlipRatioCurveNative.Dispose();

			_paramsDataContainer.Dispose();

			base.OnPreRemove();
		}

		/// <summary>
		/// Run this after OnPostDeserialize, so the braking curve already has its fallback key when
		/// its native copy is built.
		/// </summary>
		public override void CreateNativeCurves()
		{
			base.CreateNativeCurves();
			_lateralFrictionCurveNative.CreateNewNativeCurve(_lateralFrictionCurve);
			_longitudinalFrictionCurveNative.CreateNewNativeCurve(_longitudinalFrictionCurve);
			_brakingSlipRatioCurveNative.CreateNewNativeCurve(_brakingSlipRatioCurve);
		}

		/// <summary>
		/// Only Y and Z are taken from the hotspot; X is derived later from Width in
		/// ComputeWheelHotspotLocalPosition.
		/// </summary>
		internal void FillDataFromHierarchy(Transform frontLeftWheelHotSpot)
		{
			_localPositionZ = frontLeftWheelHotSpot.localPosition.z;
			_localPositionY = frontLeftWheelHotSpot.localPosition.y;
		}

		internal void UpdateWidth(Transform leftWheel, Transform rightWheel)
		{
			// This is the absolute X distance between the wheels, so argument order doesn't
			// matter: left at -0.8 and right at 0.8 give 1.6.
			Width = Mathf.Abs(leftWheel.localPosition.x - rightWheel.localPosition.x);
		}

		internal float3 ComputeWheelHotspotLocalPosition(AxleSide axleSide)
		{
			// The position sits half the width from the axle centre: with Width 1.6, Left gives
			// (-0.8, Y, Z) and any other side gives (0.8, Y, Z).
			var localPosition = new float3(Width * 0.5f, _localPositionY, _localPositionZ);
			if (axleSide == AxleSide.Left)
			{ 
				localPosition.x = -localPosition.x;
			}
			return localPosition;
		}
	}
}
