/*
 * Copies an engine's settings into a serializable legacy layout in a single Convert call. Scalar
 * values are assigned directly, and each torque and pedal curve is rebuilt from the source keys as
 * a new AnimationCurve. The nested oscillator, turbo compressor and shaft objects are converted in
 * place through their own Convert methods, while the parameter container is filled through Clone.
 */
using System;

using Drasario.Serialization;
using Drasario.Common.Tools;

using UnityEngine;

namespace Drasario.Vehicle.Legacy
{
    [Serializable]
    public class LegacyEngineMechanismData : IData
    {
        /// <summary>
        /// This flag is stored alongside _turboCompressorData, which Convert fills whether the flag
        /// is set or not.
        /// </summary>
        [DtdSerializeField] private bool _hasTurboCompressor = false;
        [DtdSerializeField][AnimationCurveBuilderDTD] private AnimationCurve _starterTorqueCurve = new AnimationCurve();
        [DtdSerializeField] [AnimationCurveBuilderDTD] private AnimationCurve _noThrottleTorqueCurve = new AnimationCurve();
        [DtdSerializeField] [AnimationCurveBuilderDTD] private AnimationCurve _torqueCurve = new AnimationCurve();
        [DtdSerializeField] [AnimationCurveBuilderDTD] private AnimationCurve _lowRpmTorqueCurve = new AnimationCurve();
        [DtdSerializeField] [AnimationCurveBuilderDTD] private AnimationCurve _highRpmTorqueCurve = new AnimationCurve();
        [DtdSerializeField] private LegacyOscillatorData _rumble;
        [DtdSerializeField] private float _deceleration;
        [DtdSerializeField] private float _acceleration;
        [DtdSerializeField] private LegacyOscillatorData _idleOscillator;
        [DtdSerializeField] private float _idleVelocity;
        [DtdSerializeField] private float _redLine;
        [DtdSerializeField] private float _maxVelocity;
        [DtdSerializeField] private LegacyTurboCompressorData _turboCompressorData = new LegacyTurboCompressorData();
        [DtdSerializeField] [AnimationCurveBuilderDTD] private AnimationCurve _pedalPressingTimeCurve = new AnimationCurve();
        [DtdSerializeField] private float _startingTime;
        [DtdSerializeField] private float _stallingTime;
        [DtdSerializeField] private float _limiterTime;
        /// <summary>
        /// The 0.15 default applies only to objects that never go through Convert, which overwrites
        /// it.
        /// </summary>
        [DtdSerializeField] private float _filteringDuration = 0.15f;

        [DtdSerializeField] private LegacyShaftData _outputShaftData = new LegacyShaftData();
        [DtdSerializeField] private EngineMechanismParamsDataContainer _paramsDataContainer = new EngineMechanismParamsDataContainer();

        /// <summary>
        /// Every field declared here is assigned from engineData. Nested objects keep their
        /// identity, so any code already holding a reference to them sees the converted values.
        /// </summary>
        internal void Convert(EngineMechanismData engineData)
        {
            _hasTurboCompressor = engineData.HasTurboCompressor;

            _rumble.Convert(engineData.Rumble);

            // Curves are copied through their key arrays, so this object never shares a curve
            // instance with engineData.
            _starterTorqueCurve = new AnimationCurve(engineData.StarterTorqueCurve.keys);
            _noThrottleTorqueCurve = new AnimationCurve(engineData.NoThrottleTorqueCurve.keys);
            _torqueCurve = new AnimationCurve(engineData.TorqueCurve.keys);
            _lowRpmTorqueCurve = new AnimationCurve(engineData.LowRpmTorqueCurve.keys);
            _highRpmTorqueCurve = new AnimationCurve(engineData.HighRpmTorqueCurve.keys);

            _deceleration = engineData.Deceleration;
            _acceleration = engineData.Acceleration;

            _idleOscillator.Convert(engineData.IdleOscillator);
            _idleVelocity = engineData.IdleVelocity;

            _redLine = engineData.RedLine;
            _maxVelocity = engineData.MaxVelocity;

            // The turbo data is converted even when _hasTurboCompressor is false, so its values
            // follow the source whether or not a turbo is fitted.
            _turboCompressorData.Convert(engineData.TurboCompressorData);
            _pedalPressingTimeCurve = new AnimationCurve(engineData.PedalPressingTimeCurve.keys);
            _startingTime = engineData.StartingTime;
            _stallingTime = engineData.StallingTime;
            _limiterTime = engineData.LimiterTime;
            _filteringDuration = engineData.FilteringDuration;

            _outputShaftData.Convert(engineData.OutputShaftData);
            _paramsDataContainer.Clone(engineData.ParamsDataContainer);
        }
    }
}
