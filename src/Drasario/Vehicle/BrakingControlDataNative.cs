/*
 * Value-type copy of the braking configuration, holding the ABS and traction-control switches,
 * thresholds, damping coefficient and four curves converted to NativeCurve for BrakingControl to
 * evaluate. Init fills every field from a BrakingControlData and Dispose releases the four curves;
 * BrakingControlData calls them from CreateNativeCurves and from its own Dispose.
 */
using System;
using Drasario.DOTS;

namespace Drasario.Vehicle
{
    /// <summary>
    /// A copy made by assignment holds the values present at that moment, so
    /// BrakingControl.ApplyData sees only fields set by an earlier Init.
    /// </summary>
    public struct BrakingControlDataNative : IDisposable
    {
        private bool _isAbsControlEnabled;
        public bool IsAbsControlEnabled => _isAbsControlEnabled;

        private bool _isTractionControlEnabled;
        public bool IsTractionControlEnabled => _isTractionControlEnabled;

        private float _absControlVelocityActivation;
        public float AbsControlVelocityActivation => _absControlVelocityActivation;

        private NativeCurve _absControlSlipRatioNativeCurve;
        public NativeCurve AbsControlSlipRatioNativeCurve => _absControlSlipRatioNativeCurve;

        private NativeCurve _handBrakeSlipRatioNativeCurve;
        public NativeCurve HandBrakeSlipRatioNativeCurve => _handBrakeSlipRatioNativeCurve;

        private float _handBrakeDampingCoefficient;
        public float HandBrakeDampingCoefficient => _handBrakeDampingCoefficient;

        private float _tractionControlVelocityActivation;
        public float TractionControlVelocityActivation => _tractionControlVelocityActivation;

        private NativeCurve _minTractionControlSlipRatioNativeCurve;
        public NativeCurve MinTractionControlSlipRatioNativeCurve => _minTractionControlSlipRatioNativeCurve;

        private NativeCurve _maxTractionControlSlipRatioNativeCurve;
        public NativeCurve MaxTractionControlSlipRatioNativeCurve => _maxTractionControlSlipRatioNativeCurve;

        /// <summary>
        /// Scalars are copied as plain values, while each AnimationCurve is converted through
        /// CreateNewNativeCurve; the thresholds keep their m/s units.
        /// </summary>
        public void Init(BrakingControlData brakingControlData)
        {
            _isAbsControlEnabled = brakingControlData.IsAbsControlEnabled;
            _isTractionControlEnabled = brakingControlData.IsTractionControlEnabled;
            _absControlVelocityActivation = brakingControlData.AbsControlVelocityActivation;
            _absControlSlipRatioNativeCurve.CreateNewNativeCurve(brakingControlData.AbsControlSlipRatioCurve);
            _handBrakeSlipRatioNativeCurve.CreateNewNativeCurve(brakingControlData.HandBrakeSlipRatioCurve);
            _handBrakeDampingCoefficient = brakingControlData.HandBrakeDampingCoefficient;
            _tractionControlVelocityActivation = brakingControlData.TractionControlVelocityActivation;
            _minTractionControlSlipRatioNativeCurve.CreateNewNativeCurve(brakingControlData.MinTractionControlSlipRatioCurve);
            _maxTractionControlSlipRatioNativeCurve.CreateNewNativeCurve(brakingControlData.MaxTractionControlSlipRatioCurve);
        }

        /// <summary>
        /// Releases only the four curves; the flags and scalars need no cleanup and keep their
        /// values.
        /// </summary>
        public void Dispose()
        {
            _absControlSlipRatioNativeCurve.Dispose();
            _handBrakeSlipRatioNativeCurve.Dispose();
            _minTractionControlSlipRatioNativeCurve.Dispose();
            _maxTractionControlSlipRatioNativeCurve.Dispose();
        }
    }
}
