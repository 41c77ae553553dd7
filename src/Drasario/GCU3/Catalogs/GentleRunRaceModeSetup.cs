/*
 * Holds the tuning for the gentle run race mode: starting and maximum timer values, score targets
 * for solo and split screen, whether the score may go negative, a timer modifier curve and a
 * split-screen drain multiplier. The private fields are serialized and exposed read-only through
 * the properties. The copy constructor copies each field and can scale the curve through
 * ScaleCurve. Clone passes no traffic override and no scale, so the clone shares the source's
 * curve object.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Common;
    using Drasario.Core;
    using Drasario.Core.Catalogs;
    using Drasario.Core.Game;
    using Drasario.GCU3.Game;
    using Drasario.GCU3.Game.Save;
    using Drasario.Serialization;
    using UnityEngine;

    [MenuPath("Gentle Run Setup")]
    public class GentleRunRaceModeSetup : IRaceModeSetup
    {
        #region Properties

        public override ProjectSpecificGameMode GameMode => GCU3SpecificGameModes.GentleRun;
        public float DefaultTimerValue => _defaultTimerValue;
        public float TimerMaxValue => _timerMaxValue;

        public int ScoreToReachInSolo => _scoreToReachInSolo;

        public int ScoreToReachInSplitScreen => _scoreToReachInSplitScreen;

        public bool AllowNegativeScore => _allowNegativeScore;

        public AnimationCurve TimerModifierCurve => _timerModifierCurve;
        public float SplitScreenDecreaseSpeedMultiplier => _splitScreenDecreaseSpeedMultiplier;

        #endregion

        #region Members

        /// <summary>
        /// A new setup starts the timer at 15 out of a maximum of 30.
        /// </summary>
        [Tooltip("The timer value set by default when launching the race mode.")]
        [DtdSerializeField]
        private float _defaultTimerValue = 15f;

        [Tooltip("The timer maximum value.")]
        [DtdSerializeField]
        private float _timerMaxValue = 30f;

        [Tooltip("DriveRating score to reach. In solo mode.")]
        [DtdSerializeField]
        private int _scoreToReachInSolo = 0;

        [Tooltip("DriveRating score to reach. In split screen.")]
        [DtdSerializeField]
        private int _scoreToReachInSplitScreen = 0;

        [Tooltip("Allow drive rating score to be removed from the total score.")]
        [DtdSerializeField]
        private bool _allowNegativeScore = false;

        /// <summary>
        /// AnimationCurve.Constant(0f, 1f, 1f) gives a flat curve with value 1 from time 0 to time
        /// 1.
        /// </summary>
        [Tooltip("Points modifier throughout the race progression.")]
        [DtdSerializeField]
        private AnimationCurve _timerModifierCurve = AnimationCurve.Constant(0f, 1f, 1f);

        /// <summary>
        /// Default of 1.5 means points drain one and a half times as fast in split screen.
        /// </summary>
        [Tooltip("In split mode we can change the decrease point speed.")]
        [DtdSerializeField]
        private float _splitScreenDecreaseSpeedMultiplier = 1.5f;

        #endregion Members

        public GentleRunRaceModeSetup() { }

        /// <summary>
        /// Copies the setup; a curve modifier scales the copied timer modifier curve.
        /// </summary>
        public GentleRunRaceModeSetup(in GentleRunRaceModeSetup other, in TrafficDataSetup trafficDataSetupOverride,
            in float? timerModifierCurveModifier)
            : base(other, trafficDataSetupOverride)
        {
            _defaultTimerValue = other._defaultTimerValue;
            _timerMaxValue = other._timerMaxValue;
            _scoreToReachInSolo = other._scoreToReachInSolo;
            _scoreToReachInSplitScreen = other._scoreToReachInSplitScreen;
            _allowNegativeScore = other._allowNegativeScore;
            // With a modifier, the curve is rebuilt from scaled keys, so the copy and the source
            // stay independent. Without one, both setups hold the same curve object, so changing
            // its keys affects both.
            _timerModifierCurve = timerModifierCurveModifier.HasValue
                ? ScaleCurve(other._timerModifierCurve, timerModifierCurveModifier.Value)
                : other._timerModifierCurve;
            _splitScreenDecreaseSpeedMultiplier = other._splitScreenDecreaseSpeedMultiplier;
        }

        /// <summary>
        /// The two nulls give a plain copy: the base constructor gets no traffic override and the
        /// curve is not scaled.
        /// </summary>
        public override IRaceModeSetup Clone() => new GentleRunRaceModeSetup(this, null, null);


        /// <summary>
        /// Returns a copy with every key value multiplied, leaving tangents and the source curve
        /// unchanged; a key at 2 scaled by 1.5 becomes 3.
        /// </summary>
        private AnimationCurve ScaleCurve(AnimationCurve original, float multiplier)
        {
            // Keyframe is a struct, so changing the local key leaves the source curve untouched.
            // The array is sized from length so that it holds every key.
            var keys = new Keyframe[original.length];
            for (int i = 0; i < original.length; i++)
            {
                Keyframe key = original.keys[i];
                key.value *= multiplier;
                keys[i] = key;
            }
            // Only the keys go into the new curve; the original's wrap modes are not passed to
            // this constructor.
            return new AnimationCurve(keys);
        }
    }
}
