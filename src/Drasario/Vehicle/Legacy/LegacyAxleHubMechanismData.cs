/*
 * Extends the legacy hub conversion with axle-specific data. Convert first lets the base class
 * copy the shared hub fields. It then copies the axle's local placement and its friction and
 * braking curves. Finally it passes the nested wheel data and parameter container to their own
 * conversion.
 */
using System;

using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyAxleHubMechanismData : LegacyHubMechanismData
    {
        [DtdSerializeField] private Vector3 _localEulerAngles = Vector3.zero;
        [DtdSerializeField] private float _localPositionZ;
        [DtdSerializeField] private float _localPositionY;

        [DtdSerializeField] private AnimationCurve _lateralFrictionCurve = new AnimationCurve();
        [DtdSerializeField] private AnimationCurve _longitudinalFrictionCurve = new AnimationCurve();


        /// <summary>
        /// Unlike the friction curves, this field has no initializer and can stay null when the
        /// source has no braking curve.
        /// </summary>
        [DtdSerializeField] private AnimationCurve _brakingSlipRatioCurve;
        [DtdSerializeField] private float _brakingSlipRatioCurveMinVelocityInKmph;

        [DtdSerializeField] private LegacyWheelHubMechanismData _wheelData = new LegacyWheelHubMechanismData();

        [DtdSerializeField]  protected AxleHubMechanismParamsDataContainer _paramsDataContainer = new AxleHubMechanismParamsDataContainer();



        /// <summary>
        /// The argument must be an AxleHubMechanismData: for any other HubMechanismData the as cast
        /// yields null, and the member reads that follow would throw.
        /// </summary>
        internal override void Convert(HubMechanismData hubMechanismData)
        {
            base.Convert(hubMechanismData);

            var axleHubMechanismData = hubMechanismData as AxleHubMechanismData;

            _localPositionZ = axleHubMechanismData.LocalPositionZ;
            _localPositionY = axleHubMechanismData.LocalPositionY;
            _localEulerAngles = axleHubMechanismData.LocalEulerAngles;

            _lateralFrictionCurve = new AnimationCurve(axleHubMechanismData.LateralFrictionCurve.keys);
            _longitudinalFrictionCurve = new AnimationCurve(axleHubMechanismData.LongitudinalFrictionCurve.keys);

            // Resetting to null first means that converting again from a source without a braking
            // curve does not keep a curve from an earlier call.
            _brakingSlipRatioCurve = null;
            if (axleHubMechanismData.BrakingSlipRatioCurve != null)
                _brakingSlipRatioCurve = new AnimationCurve(axleHubMechanismData.BrakingSlipRatioCurve.keys);

            _brakingSlipRatioCurveMinVelocityInKmph = axleHubMechanismData.BrakingSlipRatioCurveMinVelocityInKmph;

            // The wheel data and params container are updated in place through their own Convert
            // and Clone rather than replaced.
            _wheelData.Convert(axleHubMechanismData.WheelData);

            _paramsDataContainer.Clone(axleHubMechanismData.ParamsDataContainer);
        }
    }
}
