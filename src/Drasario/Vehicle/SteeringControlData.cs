/*
 * Serialized steering tuning: damper data, three AnimationCurves, an angle offset coefficient and
 * a dead-position range, plus NativeCurve versions of the curves. CreateNativeCurves builds the
 * native versions from the managed curves, and Dispose, which OnPreRemove also runs, frees them.
 * SteeringControl.ApplyData reads the native curve properties, so they hold data only after
 * CreateNativeCurves has run.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    public class SteeringControlData : ControlData, IDisposable
	{
        #region Dtd fields
        [DtdSerializeField]
        private DtdValueDamperData _positionDamper;

        [DtdSerializeField]
        private AnimationCurve _maxVelocityCurve = new AnimationCurve();
        [DtdSerializeField]
        private AnimationCurve _convergenceTimeCurve = new AnimationCurve();
        [DtdSerializeField]
        private AnimationCurve _maxAngleInDegCurve = new AnimationCurve();

        /// <summary>
        /// Defaults to 1; SteeringControl uses it as the rate at which the angle blends toward the
        /// proportional angle.
        /// </summary>
        [DtdSerializeField]
        private float _angleOffsetCoefficient = 1.0f;

        [DtdSerializeField]
        private float _minDeadPosition;
        [DtdSerializeField]
        private float _maxDeadPosition;
        #endregion Dtd fields

        #region Property
        public DtdValueDamperData PositionDamperData { get { return _positionDamper; } }
        public float MinDeadPosition { get { return _minDeadPosition; } }
        public float MaxDeadPosition { get { return _maxDeadPosition; } }

        public AnimationCurve MaxVelocityCurve { get { return _maxVelocityCurve; } }
        public AnimationCurve ConvergenceTimeCurve { get { return _convergenceTimeCurve; } }
        public AnimationCurve MaxAngleInDegCurve { get { return _maxAngleInDegCurve; } }

        public float AngleOffsetCoefficient { get { return _angleOffsetCoefficient; } }

        public NativeCurve MaxVelocityCurveNative { get => _maxVelocityCurveNative; }
        public NativeCurve ConvergenceTimeCurveNative { get => _convergenceTimeCurveNative; }
        public NativeCurve MaxAngleInDegCurveNative { get => _maxAngleInDegCurveNative; }

        #endregion Property

        private NativeCurve _maxVelocityCurveNative;
        private NativeCurve _convergenceTimeCurveNative;
        private NativeCurve _maxAngleInDegCurveNative;

        /// <summary>
        /// Copies every field from another instance. The cast uses as, so an argument of another
        /// type becomes null and the first field read throws a NullReferenceException.
        /// </summary>
        public override void Clone(IData data)
        {
            var dtdsteeringControlData = data as SteeringControlData;

            this._positionDamper = dtdsteeringControlData._positionDamper;
            this._minDeadPosition = dtdsteeringControlData._minDeadPosition;
            this._maxDeadPosition = dtdsteeringControlData._maxDeadPosition;

            // The managed curves are rebuilt from the source's key arrays instead of sharing the
            // source curve objects.
            this._maxVelocityCurve = new AnimationCurve(dtdsteeringControlData._maxVelocityCurve.keys);
            this._convergenceTimeCurve = new AnimationCurve(dtdsteeringControlData._convergenceTimeCurve.keys);
            this._maxAngleInDegCurve = new AnimationCurve(dtdsteeringControlData._maxAngleInDegCurve.keys);

            this._angleOffsetCoefficient = dtdsteeringControlData._angleOffsetCoefficient;

            // The native curves are taken from the source as they are, not rebuilt from the new
            // managed curves.
            this._maxVelocityCurveNative = dtdsteeringControlData._maxVelocityCurveNative;
            this._convergenceTimeCurveNative = dtdsteeringControlData._convergenceTimeCurveNative;
            this._maxAngleInDegCurveNative = dtdsteeringControlData._maxAngleInDegCurveNative;
        }

        public override void OnPostDeserialize()
        { }

        public override void OnPreRemove()
        {
            Dispose();
        }

        /// <summary>
        /// Disposes all three native curves together.
        /// </summary>
        public void Dispose()
        {
            _maxVelocityCurveNative.Dispose();
            _convergenceTimeCurveNative.Dispose();
            _maxAngleInDegCurveNative.Dispose();
        }
        public override void CreateNativeCurves()
        {
            // Each native curve is built from the current managed curve, so later edits to a
            // managed curve reach its native version only through another call here.
            _maxVelocityCurveNative.CreateNewNativeCurve(_maxVelocityCurve, 0.0f);
            _convergenceTimeCurveNative.CreateNewNativeCurve(_convergenceTimeCurve, 0.0f);
            _maxAngleInDegCurveNative.CreateNewNativeCurve(_maxAngleInDegCurve, 0.0f);
        }
    }
}
