/*
 * Holds the inspector-tuned curves and values for zone-based gamepad steering and exposes them
 * read-only to InputZoneControllerSteeringStrategy, which reads them on every update. The stick
 * value is reshaped by the response curve. Stick and steering are each sorted into a centre or
 * side zone, and that pair of zones picks one angular velocity curve and one sensitivity curve.
 * The input-delta and counter-steering factors then scale the result. The strategy keeps a
 * reference to this setup rather than a copy, so curve edits also reach strategies that are
 * already running.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.Racing.Controller
{
    [UseVisualElements]
    public sealed class InputZoneControllerSteeringSetup : IControllerSteeringSetup
    {
        /// <summary>
        /// Evaluated on the absolute stick value, and the strategy reapplies the sign afterwards,
        /// so the curve only needs to cover 0 to 1.
        /// </summary>
        [Header("Response Curve")] [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _stickResponseCurve = new AnimationCurve();


        /// <summary>
        /// Absolute stick or steering values at or below this count as Center. With 0.5, a value of
        /// 0.5 is Center and 0.51 is a side zone.
        /// </summary>
        [Header("InputZone Neutral Size")] [SerializeField]
        private float _neutralZoneSize = .5f;

        /// <summary>
        /// Once steering has been in a side zone, it keeps that zone while its magnitude stays at
        /// or above this value. With a neutral size of 0.5 and this at 0.2, steering that falls to
        /// 0.4 stays on its side and only counts as Center below 0.2.
        /// </summary>
        [SerializeField] private float _returnToNeutralValue = .2f;

        /// <summary>
        /// Each angular velocity curve is evaluated at the current steering magnitude and gives a
        /// speed per second toward the stick. The curve is chosen from the steering zone, the stick
        /// zone, and whether the stick is beyond or short of the steering.
        /// </summary>
        [Header("InputZone Angular Velocity")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _steeringAscendingNeutralZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringDescendingNeutralZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringNeutralToMaxZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringNeutralToMaxOppositeDirZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringMaxToNeutralZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringMaxZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringDescendingMaxZoneAngularVelocity = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _steeringMaxToOtherMaxZoneAngularVelocity = new AnimationCurve();

        /// <summary>
        /// Evaluated at the sensitivity argument. The neutral curve is used only when both stick
        /// and steering are in Center, and the max curve in every other case.
        /// </summary>
        [Header("InputZone Sensitivity")] [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _sensitivityOnNeutral = new AnimationCurve();

        [SerializeField] [AnimationCurveBuilder]
        private AnimationCurve _sensitivityOnMax = new AnimationCurve();

        /// <summary>
        /// Capacity of the ring buffer of recent stick values. The buffer is created on first use,
        /// so changing this later does not resize it.
        /// </summary>
        [Header("Input Delta")] [SerializeField]
        private int _inputDeltaBufferSize = 9;

        [SerializeField] private Vector2 _inputDeltaSteeringBound = new Vector2(0, 1);

        [Tooltip("X: input delta(0-2), Y: Factor")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _inputDeltaVelocityFactorCurve = new AnimationCurve();

        /// <summary>
        /// Inclusive range, from 0 to 2, of the absolute gap between steering and stick in which
        /// the low-speed factor applies. The high-speed bound below works the same way.
        /// </summary>
        [Header("Input Steering Delta")] [SerializeField]
        private Vector2 _inputSteeringDeltaLowVelocityBound = new Vector2(0, 1);


        [Tooltip("X : KmH , Y : Factor Must end a factor 1")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _lowSpeedVelocityFactorCurve = new AnimationCurve();

        [SerializeField] private Vector2 _inputSteeringDeltaHighVelocityBound = new Vector2(0, 1);

        [Tooltip("X : KmH , Y : Factor Must start at factor 1")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _highSpeedVelocityFactorCurve = new AnimationCurve();


        [Header("Counter Steering Helper")]
        [Tooltip("X : Delta Input Steering (0-2) , Y : Factor")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _counterSteeringVelocityFactorCurve = new AnimationCurve();

        /// <summary>
        /// Multiplies only the returned steering. The internal position stays unscaled, so a factor
        /// of 0.5 halves the output without slowing the next approach.
        /// </summary>
        [Header("Max Steering")]
        [Tooltip("X : KmH , Y : Steering factor")]
        [SerializeField]
        [AnimationCurveBuilder]
        private AnimationCurve _speedToSteeringFactor = new AnimationCurve();

        public AnimationCurve StickResponseCurve => _stickResponseCurve;
        public float NeutralZoneSize => _neutralZoneSize;
        public float ReturnToNeutralValue => _returnToNeutralValue;
        public AnimationCurve SteeringAscendingNeutralZoneAngularVelocity => _steeringAscendingNeutralZoneAngularVelocity;

        public AnimationCurve SteeringDescendingNeutralZoneAngularVelocity =>
            _steeringDescendingNeutralZoneAngularVelocity;

        public AnimationCurve SteeringNeutralToMaxZoneAngularVelocity => _steeringNeutralToMaxZoneAngularVelocity;

        public AnimationCurve SteeringNeutralToMaxOppositeDirZoneAngularVelocity =>
            _steeringNeutralToMaxOppositeDirZoneAngularVelocity;

        public AnimationCurve SteeringMaxToNeutralZoneAngularVelocity => _steeringMaxToNeutralZoneAngularVelocity;

        public AnimationCurve SteeringMaxZoneAngularVelocity => _steeringMaxZoneAngularVelocity;

        public AnimationCurve SteeringDescendingMaxZoneAngularVelocity => _steeringDescendingMaxZoneAngularVelocity;

        public AnimationCurve SteeringMaxToOtherMaxZoneAngularVelocity => _steeringMaxToOtherMaxZoneAngularVelocity;

        public AnimationCurve SensitivityOnNeutral => _sensitivityOnNeutral;

        public AnimationCurve SensitivityOnMax => _sensitivityOnMax;

        public int InputDeltaBufferSize => _inputDeltaBufferSize;
        public Vector2 InputDeltaSteeringBound => _inputDeltaSteeringBound;

        public AnimationCurve InputDeltaVelocityFactorCurve => _inputDeltaVelocityFactorCurve;

        public Vector2 InputSteeringDeltaLowVelocityBound => _inputSteeringDeltaLowVelocityBound;

        public AnimationCurve LowSpeedVelocityFactorCurve => _lowSpeedVelocityFactorCurve;

        public Vector2 InputSteeringDeltaHighVelocityBound => _inputSteeringDeltaHighVelocityBound;

        public AnimationCurve HighSpeedVelocityFactorCurve => _highSpeedVelocityFactorCurve;

        public AnimationCurve CounterSteeringVelocityFactorCurve => _counterSteeringVelocityFactorCurve;

        public AnimationCurve SpeedToSteeringFactor => _speedToSteeringFactor;


        public override IControllerSteeringStrategy CreateControllerStrategy(IActor actor)
        {
            return new InputZoneControllerSteeringStrategy(actor, this);
        }
    }
}
