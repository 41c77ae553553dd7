/*
 * A serializable struct holding the physics settings for one surface material: its category,
 * friction and restitution coefficients, curves keyed by speed or impact angle, ground-offset
 * data, oscillation samples at 50 and 200 km/h, and named tags. Properties expose the stored
 * fields read-only, except MaterialCategory, which also has a setter. ConvertToCurve fills seven
 * friction, damping and impact curves with defaults when they are missing. GenerateCollisionCurves
 * overwrites the five oscillation curves from the samples. The category checks pass
 * _materialCategory to PhysicsMaterialExtraInfosHelper. Because this is a struct, the setter and
 * both curve methods change only the copy they are called on.
 */
namespace Drasario.Physics {

  using System;
  using UnityEngine;
  using UnityEngine.Assertions;

  using Drasario.Common;
  using Drasario.Common.Tools;
  using Drasario.DOTS;

  using Unity.Physics.Authoring;
  using Unity.Collections.LowLevel.Unsafe;
  using AnimationCurve = UnityEngine.AnimationCurve;

  /// <summary>
  /// Per-material physics settings for ground and wall surfaces; curves keyed by Kmph take speed in
  /// km/h.
  /// </summary>
  [Serializable]
  public struct PhysicsMaterialExtraInfos {

    #region Variables

    /// <summary>
    /// The only input to IsGround, IsOnRoadSide, IsWall and IsValid, so changing it changes all
    /// four answers.
    /// </summary>
    [SerializeField] private PhysicsMaterialCategory _materialCategory;
    [SerializeField] private float _bounciness;
    
    [Header("Overriding collision response")]
    [SerializeField] private PhysicsMaterialCoefficient _friction;
    [SerializeField] private PhysicsMaterialCoefficient _restitution;

    [Header("Friction")]
    [Tooltip("Only on ground material")]
    [SerializeField] private AnimationCurve _longitudinalExtraFrictionScaleByKmphCurve;
    [SerializeField] private AnimationCurve _lateralExtraFrictionScaleByKmphCurve;
    /// <summary>
    /// A plain scale value exposed as ExtraLateralStoppingDurationScale; no curve is built from it
    /// here.
    /// </summary>
    [SerializeField] private float _extraLateralStoppingDurationScale;

    [Header("Friction (Tire Brush)")]
    [SerializeField] private float _staticLongitudinalFrictionCoefficient;
    [SerializeField] private float _staticLateralFrictionCoefficient;
    [SerializeField] private float _wetnessFrictionCoefficient;


    /// <summary>
    /// When missing, ConvertToCurve rebuilds this as a rise from 0 at 0 degrees to 1 at 90 degrees.
    /// </summary>
    [Header("Impact")]
    [SerializeField]
    [Tooltip("Loss of longitudinal velocity ratio as a function of impact angle in degrees")]
    private AnimationCurve _longitudinalImpactRatioByAngleInDegCurve;
    /// <summary>
    /// When missing, this defaults to keys at 0 and 400 km/h, both 0, which means no loss at any
    /// speed.
    /// </summary>
    [SerializeField]
    [Tooltip("Loss of velocity ratio (0 - no effect, 1 - full stop) on longitudinal velocity")]
    private AnimationCurve _longitudinalImpactRatioByKmphCurve;
    /// <summary>
    /// When missing, this defaults to a single zero key, which is flat zero at every speed.
    /// </summary>
    [SerializeField]
    [Tooltip("Loss of velocity ratio (0 - no effect, 1 - full stop) on lateral velocity")]
    private AnimationCurve _lateralImpactRatioByKmphCurve;

    /// <summary>
    /// Both damping curves default to flat zero. The longitudinal one gets keys at 0 and 400 km/h,
    /// and the lateral one gets a single key at 0.
    /// </summary>
    [Header("Damping")]
    [SerializeField]
    [Tooltip("Damping ratio [s^(-1)] applied to the longitudinal velocity")]
    private AnimationCurve _longitudinalDampingRatioByKmphCurve;
    [SerializeField]
    [Tooltip("Damping ratio [s^(-1)] applied to the lateral velocity")]
    private AnimationCurve _lateralDampingRatioByKmphCurve;

    /// <summary>
    /// ConvertToCurve never checks this curve, so a null value stays null until it is set in data.
    /// </summary>
    [Header("Ground offset")]
    [AnimationCurveBuilder][SerializeField] private AnimationCurve _groundOffsetByDistanceCurve;
    [SerializeField] private float _groundOffsetLerpingDistance;
    [SerializeField] private RandomMultiplierData _distanceMultiplier;
    [SerializeField] private RandomMultiplierData _amplitudeMultiplier;

    /// <summary>
    /// These samples are inputs only. The precalculated curves below keep their old shape until
    /// GenerateCollisionCurves runs again.
    /// </summary>
    [Header("Oscillation")]
    // Pitch information
    [SerializeField] private float _pitchOscillationAmplitudeAt50Kmph;
    [SerializeField] private float _pitchOscillationAmplitudeAt200Kmph;
    [SerializeField] private float _pitchOscillationFrequencyAt50Kmph;
    [SerializeField] private float _pitchOscillationFrequencyAt200Kmph;

    // Roll information
    [SerializeField] private float _rollOscillationAmplitudeAt50Kmph;
    [SerializeField] private float _rollOscillationAmplitudeAt200Kmph;
    [SerializeField] private float _rollOscillationFrequencyAt50Kmph;
    [SerializeField] private float _rollOscillationFrequencyAt200Kmph;
    /// <summary>
    /// Scales RollOscillationFrequencyAt200Kmph to give the peak of the high-frequency roll curve.
    /// For example, a multiplier of 0 makes that curve flat zero.
    /// </summary>
    [SerializeField] private float _rollOscillationHighFrequencyMultiplier;

    // Precalculated oscillation curves based on input information
    [SerializeField] private AnimationCurve _pitchOscillationAmplitudeVersusVelocityInKmphCurve;
    [SerializeField] private AnimationCurve _pitchOscillationFrequencyVersusVelocityInKmphCurve;
    [SerializeField] private AnimationCurve _rollOscillationAmplitudeVersusVelocityInKmphCurve;
    [SerializeField] private AnimationCurve _rollOscillationFrequencyVersusVelocityInKmphCurve;
    [SerializeField] private AnimationCurve _rollOscillationHighFrequencyVersusVelocityInKmphCurve;

    [Header("Tags")]
    [SerializeField] private Drasario.Common.BitArrayWithNamedBits.NamedBitArray<PhysicsMaterialExtraInfosTagNames> _tags;

    #endregion

    #region Properties

    /// <summary>
    /// Setting this on a copy of the struct, such as one returned from another property, leaves the
    /// original unchanged.
    /// </summary>
    public PhysicsMaterialCategory MaterialCategory {
      get { return _materialCategory; }
      set { _materialCategory = value; }
    }
    public float Bounciness => _bounciness;
    public PhysicsMaterialCoefficient Friction => _friction;
    public PhysicsMaterialCoefficient Restitution => _restitution;
    public float ExtraLateralStoppingDurationScale => _extraLateralStoppingDurationScale;

    public float StaticLongitudinalFrictionCoefficient => _staticLongitudinalFrictionCoefficient;
    public float StaticLateralFrictionCoefficient => _staticLateralFrictionCoefficient;
    public float WetnessFrictionCoefficient => _wetnessFrictionCoefficient;

    public AnimationCurve LongitudinalExtraFrictionScaleByKmphCurve => _longitudinalExtraFrictionScaleByKmphCurve;
    public AnimationCurve LateralExtraFrictionScaleByKmphCurve => _lateralExtraFrictionScaleByKmphCurve;

    /// <summary>
    /// Returns _longitudinalImpactRatioByAngleInDegCurve, the curve keyed by impact angle in
    /// degrees.
    /// </summary>
    public AnimationCurve LongitudinalIpactRationByAngleInDegCurve => _longitudinalImpactRatioByAngleInDegCurve;
    public AnimationCurve LongitudinalImpactRatioByKmphCurve => _longitudinalImpactRatioByKmphCurve;
    public AnimationCurve LateralImpactRatioByKmphCurve => _lateralImpactRatioByKmphCurve;

    public AnimationCurve LongitudinalDampingRatioByKmphCurve => _longitudinalDampingRatioByKmphCurve;
    public AnimationCurve LateralDampingRatioByKmphCurve => _lateralDampingRatioByKmphCurve;

    public AnimationCurve GroundOffsetByDistanceCurve => _groundOffsetByDistanceCurve;

    public float GroundOffsetLerpingDistance => _groundOffsetLerpingDistance;
    public RandomMultiplierData DistanceMultiplier => _distanceMultiplier;
    public RandomMultiplierData AmplitudeMultiplier => _amplitudeMultiplier;

    public float PitchOscillationAmplitudeAt50Kmph => _pitchOscillationAmplitudeAt50Kmph;
    public float PitchOscillationAmplitudeAt200Kmph => _pitchOscillationAmplitudeAt200Kmph;
    public float PitchOscillationFrequencyAt50Kmph => _pitchOscillationFrequencyAt50Kmph;
    public float PitchOscillationFrequencyAt200Kmph => _pitchOscillationFrequencyAt200Kmph;

    public float RollOscillationAmplitudeAt50Kmph => _rollOscillationAmplitudeAt50Kmph;
    public float RollOscillationAmplitudeAt200Kmph => _rollOscillationAmplitudeAt200Kmph;
    public float RollOscillationFrequencyAt50Kmph => _rollOscillationFrequencyAt50Kmph;
    public float RollOscillationFrequencyAt200Kmph => _rollOscillationFrequencyAt200Kmph;
    public float RollOscillationHighFrequencyMultiplier => _rollOscillationHighFrequencyMultiplier;

    public AnimationCurve PitchOscillationAmplitudeVersusVelocityInKmphCurve => _pitchOscillationAmplitudeVersusVelocityInKmphCurve;
    public AnimationCurve PitchOscillationFrequencyVersusVelocityInKmphCurve => _pitchOscillationFrequencyVersusVelocityInKmphCurve;
    public AnimationCurve RollOscillationAmplitudeVersusVelocityInKmphCurve => _rollOscillationAmplitudeVersusVelocityInKmphCurve;
    public AnimationCurve RollOscillationFrequencyVersusVelocityInKmphCurve => _rollOscillationFrequencyVersusVelocityInKmphCurve;
    public AnimationCurve RollOscillationHighFrequencyVersusVelocityInKmphCurve => _rollOscillationHighFrequencyVersusVelocityInKmphCurve;
    #endregion

    #region Methods

    /// <summary>
    /// Default value: its category is the default enum value, so IsValid depends on how that value
    /// relates to InValid.
    /// </summary>
    public static readonly PhysicsMaterialExtraInfos INVALID = default;

    /// <summary>
    /// All four checks hand _materialCategory to the helper, so they stay consistent with each
    /// other.
    /// </summary>
    public bool IsGround() => PhysicsMaterialExtraInfosHelper.IsGround(_materialCategory);
    public bool IsOnRoadSide() => PhysicsMaterialExtraInfosHelper.IsOnRoadSide(_materialCategory);
    public bool IsWall() => PhysicsMaterialExtraInfosHelper.IsWall(_materialCategory);
    public bool IsValid() => PhysicsMaterialExtraInfosHelper.IsValid(_materialCategory);
    /// <summary>
    /// Exposes the tags as a BitArray instead of the named wrapper.
    /// </summary>
    public BitArray BitArray { get { return _tags.BitArray; } }

    /// <summary>
    /// Fills every null or keyless curve with a default and returns true when any field was
    /// replaced, so the caller knows the data needs saving.
    /// </summary>
    public bool ConvertToCurve() {
      // Set to true by any check that replaces a curve and never set back, so a single call
      // repairs every missing curve and still reports the change.
      bool dataChanged = false;
      // A curve with no keys counts as missing, just like null, so an emptied curve is replaced by
      // the default.
      if(_longitudinalExtraFrictionScaleByKmphCurve == null || _longitudinalExtraFrictionScaleByKmphCurve.length == 0) {
        _longitudinalExtraFrictionScaleByKmphCurve = new AnimationCurve();
        // A single key at zero gives a flat curve of 0 at every speed, so the extra friction scale
        // adds nothing.
        _longitudinalExtraFrictionScaleByKmphCurve.AddKey(0f, 0.0f);
        dataChanged = true;
      }
      // Same default as the longitudinal friction curve: a single key of 0 at 0 km/h.
      if(_lateralExtraFrictionScaleByKmphCurve == null || _lateralExtraFrictionScaleByKmphCurve.length == 0) {
        _lateralExtraFrictionScaleByKmphCurve = new AnimationCurve();
        _lateralExtraFrictionScaleByKmphCurve.AddKey(0f, 0.0f);
        dataChanged = true;
      }
      // The second key at 400 km/h is the only difference from the lateral damping default.
      if(_longitudinalDampingRatioByKmphCurve == null || _longitudinalDampingRatioByKmphCurve.length == 0) {
        _longitudinalDampingRatioByKmphCurve = new AnimationCurve();
        _longitudinalDampingRatioByKmphCurve.AddKey(0f, 0.0f);
        // Keys at 0 and 400 km/h both hold 0, so this damping curve is flat zero across the whole
        // speed range.
        _longitudinalDampingRatioByKmphCurve.AddKey(400f, 0.0f);
        dataChanged = true;
      }
      if(_lateralDampingRatioByKmphCurve == null || _lateralDampingRatioByKmphCurve.length == 0) {
        _lateralDampingRatioByKmphCurve = new AnimationCurve();
        _lateralDampingRatioByKmphCurve.AddKey(0f, 0.0f);
        dataChanged = true;
      }
      // The angle curve is the only default here whose keys are not all zero.
      if(_longitudinalImpactRatioByAngleInDegCurve == null || _longitudinalImpactRatioByAngleInDegCurve.length == 0) {
        _longitudinalImpactRatioByAngleInDegCurve = new AnimationCurve();
        // Out-tangent DegToRad sets the initial slope per degree; the curve reaches a full loss of
        // 1 at 90 degrees with a flat end.
        _longitudinalImpactRatioByAngleInDegCurve.AddKey(new Keyframe(0f, 0.0f, 0f, Constants.DegToRad));
        _longitudinalImpactRatioByAngleInDegCurve.AddKey(new Keyframe(90, 1f, 0f, 0f));
        dataChanged = true;
      }
      // Uses the same two-key flat-zero shape as longitudinal damping.
      if(_longitudinalImpactRatioByKmphCurve == null || _longitudinalImpactRatioByKmphCurve.length == 0) {
        _longitudinalImpactRatioByKmphCurve = new AnimationCurve();
        _longitudinalImpactRatioByKmphCurve.AddKey(0f, 0.0f);
        _longitudinalImpactRatioByKmphCurve.AddKey(400f, 0.0f);
        dataChanged = true;
      }
      // A single zero key, like the other lateral defaults.
      if(_lateralImpactRatioByKmphCurve == null || _lateralImpactRatioByKmphCurve.length == 0) {
        _lateralImpactRatioByKmphCurve = new AnimationCurve();
        _lateralImpactRatioByKmphCurve.AddKey(0f, 0.0f);
        dataChanged = true;
      }
      // Returns false only when all seven curves already had at least one key.
      return dataChanged;
    }
    /// <summary>
    /// Rebuilds the oscillation curves from the values at 50 and 200 km/h: flat below 50, a linear
    /// ramp from 50 to 200, flat from 200 to 400.
    /// </summary>
    public void GenerateCollisionCurves() {

      // Slope per km/h between the two samples, used as tangents so the ramp is a straight line.
      // For example, 0.2 at 50 and 0.5 at 200 gives 0.3 / 150 = 0.002.
      float diffPitch = (PitchOscillationAmplitudeAt200Kmph - PitchOscillationAmplitudeAt50Kmph) / (200 - 50);
      // The keys at 0 and 50 hold the same value with zero tangents, so the curve is flat up to
      // 50. The out tangent at 50 and the in tangent at 200 are both diffPitch, which makes the
      // segment between them the straight ramp.
      _pitchOscillationAmplitudeVersusVelocityInKmphCurve = new AnimationCurve(
                                                                new Keyframe(0, PitchOscillationAmplitudeAt50Kmph, 0, 0),
                                                                new Keyframe(50, PitchOscillationAmplitudeAt50Kmph, 0, diffPitch),
                                                                new Keyframe(200, PitchOscillationAmplitudeAt200Kmph, diffPitch, 0),
                                                                new Keyframe(400, PitchOscillationAmplitudeAt200Kmph, 0, 0)
                                                              );

      // diffPitch is reused for frequency. For example, 1 at 50 and 2.5 at 200 gives 1.5 / 150 =
      // 0.01. When the two samples are equal, the slope is 0 and the curve is flat everywhere.
      diffPitch = (PitchOscillationFrequencyAt200Kmph - PitchOscillationFrequencyAt50Kmph) / (200 - 50);
      _pitchOscillationFrequencyVersusVelocityInKmphCurve = new AnimationCurve(
                                                                new Keyframe(0, PitchOscillationFrequencyAt50Kmph, 0, 0),
                                                                new Keyframe(50, PitchOscillationFrequencyAt50Kmph, 0, diffPitch),
                                                                new Keyframe(200, PitchOscillationFrequencyAt200Kmph, diffPitch, 0),
                                                                new Keyframe(400, PitchOscillationFrequencyAt200Kmph, 0, 0)
                                                              );

      // Roll amplitude uses the same four-key shape as pitch: flat, straight ramp, flat.
      float diffRoll = (RollOscillationAmplitudeAt200Kmph - RollOscillationAmplitudeAt50Kmph) / (200 - 50);
      _rollOscillationAmplitudeVersusVelocityInKmphCurve = new AnimationCurve(
                                                                new Keyframe(0, RollOscillationAmplitudeAt50Kmph, 0, 0),
                                                                new Keyframe(50, RollOscillationAmplitudeAt50Kmph, 0, diffRoll),
                                                                new Keyframe(200, RollOscillationAmplitudeAt200Kmph, diffRoll, 0),
                                                                new Keyframe(400, RollOscillationAmplitudeAt200Kmph, 0, 0)
                                                              );
      // diffRoll is recomputed from the roll frequency samples before this curve is built, so the
      // amplitude slope above does not carry over.
      diffRoll = (RollOscillationFrequencyAt200Kmph - RollOscillationFrequencyAt50Kmph) / (200 - 50);
      _rollOscillationFrequencyVersusVelocityInKmphCurve = new AnimationCurve(
                                                                new Keyframe(0, RollOscillationFrequencyAt50Kmph, 0, 0),
                                                                new Keyframe(50, RollOscillationFrequencyAt50Kmph, 0, diffRoll),
                                                                new Keyframe(200, RollOscillationFrequencyAt200Kmph, diffRoll, 0),
                                                                new Keyframe(400, RollOscillationFrequencyAt200Kmph, 0, 0)
                                                              );


      // The high-frequency roll curve ramps from 0 at 50 km/h to frequencyAt200 × multiplier at
      // 200 km/h. For example, 4 × 1.5 = 6 gives a slope of 6 / 150 = 0.04.
      diffRoll = RollOscillationFrequencyAt200Kmph * RollOscillationHighFrequencyMultiplier / (200 - 50);
      // Unlike the other four curves, this one starts at 0 rather than at a 50 km/h sample, so
      // there is no high-frequency roll below 50 km/h. From 200 to 400 km/h it stays at the peak
      // value.
      _rollOscillationHighFrequencyVersusVelocityInKmphCurve = new AnimationCurve(
                                                                new Keyframe(0, 0, 0, 0),
                                                                new Keyframe(50, 0, 0, diffRoll),
                                                                new Keyframe(200, RollOscillationFrequencyAt200Kmph * RollOscillationHighFrequencyMultiplier, diffRoll, 0),
                                                                new Keyframe(400, RollOscillationFrequencyAt200Kmph * RollOscillationHighFrequencyMultiplier, 0, 0)
                                                              );
    }
    #endregion
  }
}
