/*
 * Extends the hub copy with wheel-specific settings: radius, bump and rebound damping,
 * damper-force and normal-velocity limits, spring stiffness at rest, lower and upper stops with
 * the upper stop's stiffness and damping, slip thresholds, and tyre pressure, aspect ratio and
 * camber. Its Convert override runs the base hub copy first. It then casts the source to
 * WheelHubMechanismData to read the wheel fields.
 */
using System;
using UnityEngine;
using Drasario.Common;
using Drasario.Serialization;


namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyWheelHubMechanismData : LegacyHubMechanismData
    {
        [DtdSerializeField]
        float _radius = 0.2f;


        [DtdSerializeField]
        float _bumpDamping;


        [DtdSerializeField]
        float _reboundDamping;


        [DtdSerializeField]
        float _maxDamperForce;


        [DtdSerializeField]
        float _maxNormalVelocity;


        [DtdSerializeField]
        float _springStiffnessAtRest;


        [DtdSerializeField]
        float _lowerStop;


        [DtdSerializeField]
        float _upperStop;


        [DtdSerializeField]
        float _upperStopStiffness;


        [DtdSerializeField]
        float _upperStopBumpDamping;


        [DtdSerializeField]
        float _upperStopReboundDamping;


        [DtdSerializeField]
        float _minAngularVelocityToSlip;


        [DtdSerializeField]
        float _minDriftCoefficientToSlipLaterally;


        [DtdSerializeField]
        float _minSlipRatioToSlipLongitudinally;


        /// <summary>
        /// Pressure, aspect ratio and camber appear under an inspector header for FFB. Their
        /// defaults are 2 bars, 40 percent and -1.5 degrees.
        /// </summary>
        [DtdSerializeField]
        [Header("Informations for FFB")]
        private float _pressureInBars = 2f;


        [DtdSerializeField]
        private float _aspectRatioInPercentage = 40f;


        [DtdSerializeField]
        private float _camberAngleInDeg = -1.5f;

        internal override void Convert(HubMechanismData hubMechanismData)
        {
            base.Convert(hubMechanismData);

            // The as-cast yields null when the source is not a WheelHubMechanismData, and the next
            // read would then throw NullReferenceException, so callers must pass a wheel hub. By
            // that point the base hub fields have already been overwritten.
            WheelHubMechanismData wheelHubMechanismData = hubMechanismData as WheelHubMechanismData;
            _radius = wheelHubMechanismData.Radius;
            _bumpDamping = wheelHubMechanismData.BumpDamping;
            _reboundDamping = wheelHubMechanismData.ReboundDamping;
            _maxDamperForce = wheelHubMechanismData.MaxDamperForce;
            _maxNormalVelocity = wheelHubMechanismData.MaxNormalVelocity;
            _springStiffnessAtRest = wheelHubMechanismData.SpringStiffnessAtRest;
            _lowerStop = wheelHubMechanismData.LowerStop;
            _upperStop = wheelHubMechanismData.UpperStop;
            _upperStopStiffness = wheelHubMechanismData.UpperStopStiffness;
            _upperStopBumpDamping = wheelHubMechanismData.UpperStopBumpDamping;
            _upperStopReboundDamping = wheelHubMechanismData.UpperStopReboundDamping;
            _minAngularVelocityToSlip = wheelHubMechanismData.MinAngularVelocityToSlip;
            _minDriftCoefficientToSlipLaterally = wheelHubMechanismData.MinDriftCoefficientToSlipLaterally;
            _minSlipRatioToSlipLongitudinally = wheelHubMechanismData.MinSlipRatioToSlipLongitudinally;
            _pressureInBars = wheelHubMechanismData.PressureInBars;
            _aspectRatioInPercentage = wheelHubMechanismData.AspectRatioInPercentage;
            _camberAngleInDeg = wheelHubMechanismData.CamberAngleInDeg;
        }
    }
}
