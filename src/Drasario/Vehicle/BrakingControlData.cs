/*
 * Serializable braking configuration holding the ABS and traction-control switches, activation
 * thresholds in m/s, a handbrake damping coefficient and four slip-ratio curves.
 * CreateNativeCurves copies all of it into a BrakingControlDataNative, which
 * BrakingControl.ApplyData reads, and OnPreRemove or Dispose frees the native curves again.
 * OnPostDeserialize builds nothing, so the native copy exists only after CreateNativeCurves.
 */
using System;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.Vehicle
{
    public class BrakingControlData : ControlData, IDisposable
    {
        [DtdSerializeField]
        private bool _isAbsControlEnabled;
        public bool IsAbsControlEnabled => _isAbsControlEnabled;

        [DtdSerializeField]
        private bool _isTractionControlEnabled;
        public bool IsTractionControlEnabled => _isTractionControlEnabled;

        [DtdSerializeField]
        private float _absControlVelocityActivation;
        public float AbsControlVelocityActivation => _absControlVelocityActivation;

        [DtdSerializeField]
        private AnimationCurve _absControlSlipRatioCurve = new AnimationCurve();
        public AnimationCurve AbsControlSlipRatioCurve => _absControlSlipRatioCurve;

        [DtdSerializeField]
        private AnimationCurve _handBrakeSlipRatioCurve = new AnimationCurve();
        public AnimationCurve HandBrakeSlipRatioCurve => _handBrakeSlipRatioCurve;

        [DtdSerializeField]
        private float _handBrakeDampingCoefficient;
        public float HandBrakeDampingCoefficient => _handBrakeDampingCoefficient;

        [DtdSerializeField]
        private float _tractionControlVelocityActivation;
        public float TractionControlVelocityActivation => _tractionControlVelocityActivation;

        [DtdSerializeField]
        private AnimationCurve _minTractionControlSlipRatioCurve = new AnimationCurve();
        public AnimationCurve MinTractionControlSlipRatioCurve => _minTractionControlSlipRatioCurve;

        [DtdSerializeField]
        private AnimationCurve _maxTractionControlSlipRatioCurve = new AnimationCurve();
        public AnimationCurve MaxTractionControlSlipRatioCurve => _maxTractionControlSlipRatioCurve;

        private BrakingControlDataNative _brakingControlDataNative;
        public BrakingControlDataNative BrakingControlDataNative => _brakingControlDataNative;

        /// <summary>
        /// The argument must be a BrakingControlData, since the as-cast gives null for any other
        /// type and the first field read then throws. Curves are rebuilt from their keys, so later
        /// edits to this object's curves leave the source's curves unchanged.
        /// </summary>
        public override void Clone(IData data)
        {
            BrakingControlData brakingControlData = data as BrakingControlData;
            _isAbsControlEnabled = brakingControlData._isAbsControlEnabled;
            _isTractionControlEnabled = brakingControlData._isTractionControlEnabled;
            _absControlVelocityActivation = brakingControlData._absControlVelocityActivation;
            _absControlSlipRatioCurve = new AnimationCurve(brakingControlData._absControlSlipRatioCurve.keys);
            _handBrakeSlipRatioCurve = new AnimationCurve(brakingControlData._handBrakeSlipRatioCurve.keys);
            _handBrakeDampingCoefficient = brakingControlData._handBrakeDampingCoefficient;
            _tractionControlVelocityActivation = brakingControlData._tractionControlVelocityActivation;
            _minTractionControlSlipRatioCurve = new AnimationCurve(brakingControlData._minTractionControlSlipRatioCurve.keys);
            _maxTractionControlSlipRatioCurve = new AnimationCurve(brakingControlData._maxTractionControlSlipRatioCurve.keys);
            // The native struct is assigned as it stands, not rebuilt from the copied curves;
            // CreateNativeCurves rebuilds it from them.
            _brakingControlDataNative = brakingControlData._brakingControlDataNative;
        }

        public override void OnPostDeserialize()
        {
            // do nothing
        }

        public override void OnPreRemove()
        {
            Dispose();
        }

        /// <summary>
        /// Releases the native slip-ratio curves built by CreateNativeCurves.
        /// </summary>
        public void Dispose()
        {
            _brakingControlDataNative.Dispose();
        }

        /// <summary>
        /// Run this before passing the data to BrakingControl.ApplyData: that call copies the
        /// struct, so flags and thresholds set here afterwards would not reach the copy.
        /// </summary>
        public override void CreateNativeCurves()
        {
            _brakingControlDataNative.Init(this);
        }
    }
}
