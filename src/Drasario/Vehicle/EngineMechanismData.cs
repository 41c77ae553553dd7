/*
 * Holds an engine's tuning: torque and pedal curves, timings, idle and rev values, turbo, shaft
 * and level parameter data, all filled by deserialization and exposed only through read-only
 * getters. Six managed curves have native counterparts that exist only after CreateNativeCurves
 * builds them. Dispose, which OnPreRemove also calls, releases those native curves and then the
 * params container. Clone copies another instance field by field: plain values are assigned,
 * nested data objects are cloned into the existing ones, managed curves are rebuilt from keys and
 * native curves are assigned directly. OnPostDeserialize only forwards to the params container.
 */
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.DOTS;
using Drasario.Serialization;
using System;
using UnityEngine;
using AnimationCurve = UnityEngine.AnimationCurve;

namespace Drasario.Vehicle
{
    /// <summary>
    /// Engine tuning: torque curves, timings, idle and rev data, level scaling parameters, and
    /// native copies of the curves for job code.
    /// </summary>
    public class EngineMechanismData : MechanismData, IDisposable
	{
		#region Fields

		/// <summary>
		/// Clone copies this flag and the turbo data separately, so the turbo data is carried over
		/// even when the flag is false.
		/// </summary>
		[DtdSerializeField]
        private bool _hasTurboCompressor;

        /// <summary>
        /// Clone leaves this on the target instance as it was, so a clone keeps its own rumble
        /// settings instead of taking the source's.
        /// </summary>
        [DtdSerializeField]
        private NativeOscillator _rumble;

        /// <summary>
        /// Each managed curve starts as an empty AnimationCurve, so it is not null before
        /// deserialization, and CreateNativeCurves and Clone can read it without a null check.
        /// </summary>
        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _starterTorqueCurve = new AnimationCurve();

        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _noThrottleTorqueCurve = new AnimationCurve();

        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _torqueCurve = new AnimationCurve();

        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _lowRpmTorqueCurve = new AnimationCurve();

        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _highRpmTorqueCurve = new AnimationCurve();

        [DtdSerializeField]
        private float _deceleration;

        [DtdSerializeField]
        private float _acceleration;

        [DtdSerializeField]
        private NativeOscillator _idleOscillator;

        [DtdSerializeField]
        private float _idleVelocity;

        [DtdSerializeField]
        private float _redLine;

        [DtdSerializeField]
        private float _maxVelocity;

        /// <summary>
        /// Created up front so Clone can copy into this object with its own Clone call instead of
        /// replacing the reference.
        /// </summary>
        [DtdSerializeField]
        private TurboCompressorData _turboCompressorData = new TurboCompressorData();

        [DtdSerializeField]
        private float _startingTime;

        [DtdSerializeField]
        private float _stallingTime;

        [DtdSerializeField]
        private float _limiterTime;

        /// <summary>
        /// Defaults of 2.25 and 0.15 apply until deserialized data overrides them.
        /// </summary>
        [DtdSerializeField]
        private float _limiterTimeFakeLoadingTimeMultiplier = 2.25f;

        /// <summary>
        /// Because Clone skips this, a clone keeps its own value: 0.15 unless deserialization set
        /// another.
        /// </summary>
        [DtdSerializeField]
        private float _filteringDuration = 0.15f;

        /// <summary>
        /// This curve is treated like the torque curves: Clone rebuilds it from keys, and
        /// CreateNativeCurves and Dispose handle its native copy.
        /// </summary>
        [DtdSerializeField]
        [AnimationCurveBuilderDTD]
        private AnimationCurve _pedalPressingTimeCurve = new AnimationCurve();

        [DtdSerializeField]
        private ShaftData _outputShaftData = new ShaftData();

        /// <summary>
        /// Start and end params are hidden from the inspector and are not copied by Clone; the
        /// container carries the level data that Clone copies.
        /// </summary>
        [HideInInspector]
        [DtdSerializeField]
        private EngineMechanismParamsData _startParamsData = new EngineMechanismParamsData();

        [HideInInspector]
        [DtdSerializeField]
        private EngineMechanismParamsData _endParamsData = new EngineMechanismParamsData();

        /// <summary>
        /// Clone, OnPostDeserialize and Dispose all forward to this container, so it is the only
        /// params object that takes part in the copy and lifetime steps.
        /// </summary>
        [DtdSerializeField]
        private EngineMechanismParamsDataContainer _paramsDataContainer = new EngineMechanismParamsDataContainer();


        /// <summary>
        /// Native curves are not serialized; they are built by CreateNativeCurves and must be
        /// released with Dispose.
        /// </summary>
        private NativeCurve _starterTorqueCurveNative;

        /// <summary>
        /// Each native field is paired by name with a managed curve, and CreateNativeCurves, Clone
        /// and Dispose all handle the six fields in the same order.
        /// </summary>
        private NativeCurve _noThrottleTorqueCurveNative;

        private NativeCurve _torqueCurveNative;

        private NativeCurve _lowRpmTorqueCurveNative;

        private NativeCurve _highRpmTorqueCurveNative;

        private NativeCurve _pedalPressingTimeCurveNative;

        #endregion Fields



        #region Properties

        public bool HasTurboCompressor
        {
            get { return _hasTurboCompressor; }
        }

        public NativeOscillator Rumble
        {
            get { return _rumble; }
        }

        /// <summary>
        /// Returns the managed curve itself, not a copy, so a caller who edits its keys changes
        /// this instance's data. The native copy changes only after CreateNativeCurves runs again.
        /// </summary>
        public AnimationCurve StarterTorqueCurve
        {
            get { return _starterTorqueCurve; }
        }

        public AnimationCurve NoThrottleTorqueCurve
        {
            get { return _noThrottleTorqueCurve; }
        }

        public AnimationCurve TorqueCurve
        {
            get { return _torqueCurve; }
        }

        public AnimationCurve LowRpmTorqueCurve
        {
            get { return _lowRpmTorqueCurve; }
        }

        public AnimationCurve HighRpmTorqueCurve
        {
            get { return _highRpmTorqueCurve; }
        }

        /// <summary>
        /// After Clone this holds the source instance's native curve rather than one built from
        /// this instance's managed curve.
        /// </summary>
        public NativeCurve StarterTorqueCurveNative
        {
            get { return _starterTorqueCurveNative; }
        }

        public NativeCurve NoThrottleTorqueCurveNative
        {
            get { return _noThrottleTorqueCurveNative; }
        }

        public NativeCurve TorqueCurveNative
        {
            get { return _torqueCurveNative; }
        }

        public NativeCurve LowRpmTorqueCurveNative
        {
            get { return _lowRpmTorqueCurveNative; }
        }

        public NativeCurve HighRpmTorqueCurveNative
        {
            get { return _highRpmTorqueCurveNative; }
        }

        public AnimationCurve PedalPressingTimeCurve
        {
            get { return _pedalPressingTimeCurve; }
        }

        public NativeCurve PedalPressingTimeCurveNative
        {
            get { return _pedalPressingTimeCurveNative; }
        }

        public float Deceleration
        {
            get { return _deceleration; }
        }

        public float Acceleration
        {
            get { return _acceleration; }
        }

        public NativeOscillator IdleOscillator
        {
            get { return _idleOscillator; }
        }

        public float IdleVelocity
        {
            get { return _idleVelocity; }
        }

        public float RedLine
        {
            get { return _redLine; }
        }

        public float MaxVelocity
        {
            get { return _maxVelocity; }
        }

        public TurboCompressorData TurboCompressorData
        {
            get { return _turboCompressorData; }
        }

        public float StartingTime
        {
            get { return _startingTime; }
        }

        public float StallingTime
        {
            get { return _stallingTime; }
        }

        public float LimiterTime
        {
            get { return _limiterTime; }
        }

        public float LimiterTimeFakeLoadingTimeMultiplier
        {
            get { return _limiterTimeFakeLoadingTimeMultiplier; }
        }

        public float FilteringDuration
        {
            get { return _filteringDuration; }
        }

        public ShaftData OutputShaftData
        {
            get { return _outputShaftData; }
        }

        public EngineMechanismParamsDataContainer ParamsDataContainer
        {
            get { return _paramsDataContainer; }
        }

        #endregion Properties



        #region Methods

        /// <summary>
        /// The argument must be an EngineMechanismData. Rumble, idle oscillator and filtering
        /// duration are not copied here.
        /// </summary>
        public void Clone(IData data)
        {
            // With `as`, an argument of another type becomes null, so the first field read throws
            // NullReferenceException rather than an InvalidCastException.
            var engineMechanismData = data as EngineMechanismData;

            _hasTurboCompressor = engineMechanismData._hasTurboCompressor;

            _deceleration = engineMechanismData._deceleration;
            _acceleration = engineMechanismData._acceleration;

            _idleVelocity = engineMechanismData._idleVelocity;
            _redLine = engineMechanismData._redLine;
            _maxVelocity = engineMechanismData._maxVelocity;

            // Cloning in place keeps this instance's own turbo and shaft objects instead of
            // sharing the source's.
            _turboCompressorData.Clone(engineMechanismData._turboCompressorData);

            _startingTime = engineMechanismData._startingTime;
            _stallingTime = engineMechanismData._stallingTime;
            _limiterTime = engineMechanismData._limiterTime;
            _limiterTimeFakeLoadingTimeMultiplier = engineMechanismData._limiterTimeFakeLoadingTimeMultiplier;

            _outputShaftData.Clone(engineMechanismData._outputShaftData);

            // The level data is copied only through this call; the hidden start and end params are
            // not touched.
            _paramsDataContainer.Clone(engineMechanismData._paramsDataContainer);

			//Clone AnimationCurve
			_starterTorqueCurve = new AnimationCurve(engineMechanismData._starterTorqueCurve.keys);
			// Managed curves are rebuilt from the source keys so editing one instance's curve does
			// not affect the other.
			_noThrottleTorqueCurve = new AnimationCurve(engineMechanismData._noThrottleTorqueCurve.keys);
			// The AnimationCurve constructor takes only keyframes, so the new curve's pre- and
			// post-wrap modes are its defaults rather than the source's.
			_torqueCurve = new AnimationCurve(engineMechanismData._torqueCurve.keys);
			_lowRpmTorqueCurve = new AnimationCurve(engineMechanismData._lowRpmTorqueCurve.keys);
			_highRpmTorqueCurve = new AnimationCurve(engineMechanismData._highRpmTorqueCurve.keys);
			_pedalPressingTimeCurve = new AnimationCurve(engineMechanismData._pedalPressingTimeCurve.keys);

			//Clone NativeCurve
			_starterTorqueCurveNative = engineMechanismData._starterTorqueCurveNative;
			// Native curves are assigned, not rebuilt, so both instances refer to the same data
			// and only one should dispose it.
			_noThrottleTorqueCurveNative = engineMechanismData._noThrottleTorqueCurveNative;
			_torqueCurveNative = engineMechanismData._torqueCurveNative;
			_lowRpmTorqueCurveNative = engineMechanismData._lowRpmTorqueCurveNative;
			_highRpmTorqueCurveNative = engineMechanismData._highRpmTorqueCurveNative;
            _pedalPressingTimeCurveNative = engineMechanismData._pedalPressingTimeCurveNative;
        }


        public override void OnPostDeserialize()
        {
            // Native curves are not built here; they come only from CreateNativeCurves, which runs
            // separately.
            _paramsDataContainer.OnPostDeserialize();
        }

        /// <summary>
        /// Releasing the native curves when the data is removed.
        /// </summary>
        public override void OnPreRemove()
        {
            // This runs the same code as Dispose, so calling both on one instance disposes
            // everything twice.
            Dispose();
        }

        /// <summary>
        /// Disposes the six native curves and then the params container; calling it before
        /// CreateNativeCurves or twice depends on NativeCurve handling those cases.
        /// </summary>
        public void Dispose()
        {
            // The six curves are disposed one after another and none depends on another. The
            // container is released last, in the same call.
            _starterTorqueCurveNative.Dispose();
            _noThrottleTorqueCurveNative.Dispose();
            _torqueCurveNative.Dispose();
            _lowRpmTorqueCurveNative.Dispose();
            _highRpmTorqueCurveNative.Dispose();
            _pedalPressingTimeCurveNative.Dispose();

            // Disposing the container here means one Dispose call releases everything this
            // instance holds natively, not only the curves.
            _paramsDataContainer.Dispose();
        }

        /// <summary>
        /// Rebuilds every native curve from its managed curve; run again after editing a managed
        /// curve so jobs see the change.
        /// </summary>
        public override void CreateNativeCurves()
        {
            // Each call passes the managed curve of the matching name with the same second
            // argument. Passing the wrong curve would put one curve's data behind another curve's
            // native getter.
            _starterTorqueCurveNative.CreateNewNativeCurve(_starterTorqueCurve, 0.0f);
            _noThrottleTorqueCurveNative.CreateNewNativeCurve(_noThrottleTorqueCurve, 0.0f);
            _torqueCurveNative.CreateNewNativeCurve(_torqueCurve, 0.0f);
            _lowRpmTorqueCurveNative.CreateNewNativeCurve(_lowRpmTorqueCurve, 0.0f);
            _highRpmTorqueCurveNative.CreateNewNativeCurve(_highRpmTorqueCurve, 0.0f);
            _pedalPressingTimeCurveNative.CreateNewNativeCurve(_pedalPressingTimeCurve, 0.0f);
        }

        #endregion Methods
    }
}
