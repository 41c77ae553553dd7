/*
 * Models one wheel's suspension as a value-type block of state inside a vehicle dynamics step.
 * ApplyData copies the spring, damper and stop settings and derives the empty spring length.
 * PreSimulate then takes the wheel's normal and clears the impulse fields, Simulate computes a
 * spring-plus-damper impulse along the contact normal together with a load impulse, and
 * PostSimulate passes that impulse to the shared NativeVehicleDynamics, which writes back the
 * angular impulse. Bits in _flags mark a broken joint or a strut inside a stop, and they change
 * the damping, the spring force and whether any impulse is produced. Three static overloads solve
 * for impulses along one, two or four directions at once.
 */
using System;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Burst;
using Unity.Mathematics;
using UnityEngine;
using static Drasario.DOTS.MathUtils;

namespace Drasario.Vehicle.DOTS
{
  /// <summary>
  /// Being a struct, copies passed by value (as in FillFromSuspensions) are independent snapshots,
  /// so writes must go through the owning field or a ref to reach the stored state.
  /// </summary>
  internal struct NativeSuspension
  {
    /// <summary>
    /// Holds the boolean state read by the Is* properties below; each property reads and writes its
    /// own mask in this set.
    /// </summary>
    BitArray _flags;

    float3 _normal;
    float _normalVelocity;
    float _normalOffset;
    /// <summary>
    /// Impulse (force times step) that Simulate sets from the rest spring force plus
    /// _aeroLoadImpulse, or to zero when the contact is far from the ground or the joint is broken.
    /// </summary>
    float _loadImpulse;
    float _aeroLoadImpulse;
    /// <summary>
    /// Stored as given; ClampedLoadCoefficient exposes it limited to the 0 to 1 range.
    /// </summary>
    float _loadCoefficient;

    /// <summary>
    /// The impulse to apply this step, its world-space anchor, and the angular impulse that
    /// NativeVehicleDynamics reports back when the impulse is applied.
    /// </summary>
    float3 _suspensionImpulse;
    float3 _suspensionImpulseAnchor;
    float3 _suspensionAngularImpulse;

    /// <summary>
    /// Spring rate used both for the spring force and to derive _springEmptyLength from
    /// _springForceAtRest.
    /// </summary>
    float _springStiffnessAtRest;
    float _springForceAtRest;

    // Length of the spring when it is empty depending on the current spring force
    float _springEmptyLength;

    /// <summary>
    /// Contact velocity along the contact normal, scaled by the normal misalignment; its sign
    /// selects bump (negative) or rebound (zero or positive) damping.
    /// </summary>
    float _damperVelocity;

    float _bumpDamping;
    float _reboundDamping;

    // Vertical speed at which the damper is at its max force in m/s
    float _maxNormalVelocity;

    // Max damper force in N
    float _maxDamperForce;

    /// <summary>
    /// When false, the upper-stop stiffness and damping terms are never added, whatever the
    /// IsIntoUpperStop bit holds.
    /// </summary>
    bool _useSuspensionStop;

    float _lowerStop;
    float _upperStop;
    float _upperStopStiffness;
    float _upperStopBumpDamping;
    float _upperStopReboundDamping;

    /// <summary>
    /// The masks are used as given; the three properties touch distinct bits, so they do not affect
    /// one another.
    /// </summary>
    internal bool IsJointBroken { get => _flags.GetBit(2048); set => _flags.SetBit(2048, value); }
    internal bool IsIntoLowerStop { get => _flags.GetBit(1048576); set => _flags.SetBit(1048576, value); }
    internal bool IsIntoUpperStop { get => _flags.GetBit(2097152); set => _flags.SetBit(2097152, value); }
    internal float LoadImpulse { get => _loadImpulse; set => _loadImpulse = value; }
    internal float DamperVelocity { get => _damperVelocity; set => _damperVelocity = value; }
    internal float3 SuspensionImpulse { get => _suspensionImpulse; set => _suspensionImpulse = value; }
    internal float3 SuspensionAngularImpulse { get => _suspensionAngularImpulse; set => _suspensionAngularImpulse = value; }
    internal float LoadCoefficient { get => _loadCoefficient; set => _loadCoefficient = value; }
    internal float ClampedLoadCoefficient => Mathf.Clamp01(LoadCoefficient);
    internal float AeroLoadImpulse { get => _aeroLoadImpulse; set => _aeroLoadImpulse = value; }

    internal float3 Normal => _normal;

    internal float NormalOffset { get { return _normalOffset; } set { _normalOffset = value; } }
    internal float NormalVelocity { get { return _normalVelocity; } set { _normalVelocity = value; } }
    /// <summary>
    /// Evaluated on every read from the current _normalOffset, so it follows offset changes without
    /// being stored.
    /// </summary>
    internal float SpringForce => GetSpringForce(_normalOffset);
    internal float SpringStiffnessAtRest => _springStiffnessAtRest;
    internal float SpringEmptyLength => _springEmptyLength;
    internal float SpringForceAtRest => _springForceAtRest;
    public float LowerStop => _lowerStop;
    public float UpperStop => _upperStop;
    public float UpperStopStiffness => _upperStopStiffness;
    public float UpperStopBumpDamping => _upperStopBumpDamping;
    public float UpperStopReboundDamping => _upperStopReboundDamping;
    /// <summary>
    /// The derived empty spring length serves as the bound for the lower stop. ClampedLowerStop
    /// takes the larger of the two, for example LowerStop -0.3 with an empty length of -0.2 gives
    /// -0.2.
    /// </summary>
    public float MaxLowerStop => SpringEmptyLength;
    internal float ClampedLowerStop => Mathf.Max(LowerStop, MaxLowerStop);
    internal float BumpDamping => _bumpDamping;
    internal float ReboundDamping => _reboundDamping;
    /// <summary>
    /// Recomputed on each read, so a sign change in _damperVelocity switches between bump and
    /// rebound damping at once.
    /// </summary>
    internal float Damping => GetDamping(_damperVelocity, _normalOffset);
    internal float ClampedDamperVelocity => Mathf.Clamp(_damperVelocity, -MaxNormalVelocity, MaxNormalVelocity);
    /// <summary>
    /// The sign is flipped so that a negative (bump) velocity gives a positive force. For example,
    /// bump damping 3000 with a velocity of -0.5 clamped to -0.4 gives 1200.
    /// </summary>
    internal float DamperForce => -Damping * ClampedDamperVelocity;
    internal float MaxDamperForce => _maxDamperForce;
    /// <summary>
    /// Clamped a second time on force. With MaxDamperForce 1000, the 1200 above is cut to 1000; the
    /// velocity clamp alone does not bound the force.
    /// </summary>
    internal float ClampedDamperForce => Mathf.Clamp(DamperForce, -MaxDamperForce, MaxDamperForce);
    internal float MaxNormalVelocity => _maxNormalVelocity;

    /// <summary>
    /// Clears all runtime state including _flags, so a broken joint or stop bit does not survive.
    /// Configuration from ApplyData and _suspensionImpulseAnchor are left untouched.
    /// </summary>
    internal void Init()
    {
      _flags = default;
      _normal = Vector3.up;
      _loadImpulse = 0;
      _aeroLoadImpulse = 0.0f;
      _suspensionImpulse = Vector3.zero;
      _suspensionAngularImpulse = Vector3.zero;
      _normalOffset = 0;
      _normalVelocity = 0;
      _damperVelocity = 0;
      _loadCoefficient = 0;
    }

    /// <summary>
    /// SetSpringForceAtRest must run last because the empty length it derives divides by
    /// _springStiffnessAtRest, which has to be assigned first.
    /// </summary>
    internal void ApplyData(WheelHubMechanismData wheelData, float springForceAtRest, bool useSuspensionStop)
    {
      _springStiffnessAtRest = wheelData.SpringStiffnessAtRest;
      _bumpDamping = wheelData.BumpDamping;
      _reboundDamping = wheelData.ReboundDamping;
      _maxNormalVelocity = wheelData.MaxNormalVelocity;
      _maxDamperForce = wheelData.MaxDamperForce;
      _useSuspensionStop = useSuspensionStop;
      _lowerStop = wheelData.LowerStop;
      _upperStop = wheelData.UpperStop;
      _upperStopStiffness = wheelData.UpperStopStiffness;
      _upperStopBumpDamping = wheelData.UpperStopBumpDamping;
      _upperStopReboundDamping = wheelData.UpperStopReboundDamping;
      SetSpringForceAtRest(springForceAtRest);
    }

    /// <summary>
    /// Builds a combined suspension from two. Loads and impulses are summed, while the anchor,
    /// normal velocity, normal and load coefficient are averaged, and the joint counts as broken if
    /// either one is. Fields not listed, such as the spring settings, keep this instance's values.
    /// </summary>
    internal void FillFromSuspensions(NativeSuspension firstSuspension, NativeSuspension secondSuspension)
    {
      _loadImpulse = firstSuspension.LoadImpulse + secondSuspension.LoadImpulse;
      IsJointBroken = firstSuspension.IsJointBroken || secondSuspension.IsJointBroken;
      _suspensionImpulse = firstSuspension._suspensionImpulse + secondSuspension._suspensionImpulse;
      _suspensionImpulseAnchor = (firstSuspension._suspensionImpulseAnchor + secondSuspension._suspensionImpulseAnchor) * 0.5f;
      _suspensionAngularImpulse = firstSuspension._suspensionAngularImpulse + secondSuspension._suspensionAngularImpulse;
      _normalVelocity = (firstSuspension._normalVelocity + secondSuspension._normalVelocity) * 0.5f;
      // Averaging two unit normals gives a vector of length below one whenever they differ, for
      // example up and a 90-degree-tilted normal give length of about 0.707.
      _normal = (firstSuspension._normal + secondSuspension._normal) * 0.5f;
      _aeroLoadImpulse = firstSuspension._aeroLoadImpulse + secondSuspension._aeroLoadImpulse;
      _loadCoefficient = (firstSuspension._loadCoefficient + secondSuspension._loadCoefficient) * 0.5f;
    }

    /// <summary>
    /// Converts the rest force into an impulse over the step and adds the aerodynamic impulse, for
    /// example 4000 N times 0.02 s plus 5 gives 85.
    /// </summary>
    public static float ComputeLoadImpulse(float springForceAtRest, float timeStep, float aeroLoadImpulse)
    {
      return springForceAtRest * timeStep + aeroLoadImpulse;
    }

    /// <summary>
    /// Runs before Simulate. It takes the wheel's current normal, which Simulate uses for the
    /// misalignment factor, and clears the impulse accumulators so that a skipped step applies
    /// nothing.
    /// </summary>
    public void PreSimulate(float deltaTime, NativeWheel wheel)
    {
      _normal = wheel.Normal;
      _suspensionImpulse = float3.zero;
      _suspensionImpulseAnchor = float3.zero;
      _suspensionAngularImpulse = float3.zero;
    }

    /// <summary>
    /// A broken joint produces no load and no impulse, so PostSimulate later sees a zero impulse
    /// and skips applying it.
    /// </summary>
    internal void Simulate(float timeStep, ContactInfos contactInfos, ref NativeVehicleDynamics nativeDynamics)
    {
      if (IsJointBroken)
      {
        _loadImpulse = 0;
        _suspensionImpulse = float3.zero;
        _suspensionImpulseAnchor = float3.zero;
        _suspensionAngularImpulse = float3.zero;
        return;
      }

      SimulateSuspension(timeStep, contactInfos, ref nativeDynamics);
    }

    /// <summary>
    /// Applies the impulse computed in Simulate at its stored anchor; AddImpulseAtAnchor writes the
    /// resulting angular impulse into _suspensionAngularImpulse.
    /// </summary>
    internal void PostSimulate(ref NativeVehicleDynamics nativeDynamics)
    {
      // With a zero impulse the call is skipped and _suspensionAngularImpulse keeps the zero set
      // by PreSimulate or Simulate.
      if (!_suspensionImpulse.Equals(float3.zero))
      {
        nativeDynamics.AddImpulseAtAnchor(_suspensionImpulse, _suspensionImpulseAnchor, out _suspensionAngularImpulse, 0, 0);
      }
    }

    /// <summary>
    /// Refreshes only the normal, so Normal stays current between steps without touching impulse or
    /// load state.
    /// </summary>
    public void LateUpdate(float deltaTime, NativeWheel wheel)
    {
      _normal = wheel.Normal;
    }

    /// <summary>
    /// Picks the base damping by direction, adds the upper-stop damping when the stop is enabled
    /// and engaged, and floors the sum at zero so that negative stop values cannot reverse the
    /// damper force.
    /// </summary>
    private float GetDamping(float damperVelocity, float suspensionOffset)
    {
      // Damping when the length is increasing or decreasing
      var damping = damperVelocity < 0.0f ? _bumpDamping : _reboundDamping;

      // Apply the values when we are hitting the metal stop
      if (_useSuspensionStop && IsIntoUpperStop)
      {
        damping += (damperVelocity < 0.0f ? _upperStopBumpDamping : _upperStopReboundDamping);
      }

      return Mathf.Max(0.0f, damping);
    }

    /// <summary>
    /// Linear about the empty length. With stiffness 20000 and a rest force of 4000, the empty
    /// length is -0.2, so offset 0 gives 4000 and offset -0.05 gives 3000.
    /// </summary>
    private float GetSpringForce(float suspensionOffset)
    {
      // We take into account the points where the strut hits the metal stops
      var springForce = _springStiffnessAtRest * (suspensionOffset - _springEmptyLength);

      // If we are hitting the metal stop, apply the stiffness to get the right result
      if (_useSuspensionStop && IsIntoUpperStop)
      {
        // The stop term is added on top of the main spring and is measured from _upperStop, so it
        // is zero exactly at the stop and grows linearly beyond it.
        springForce += _upperStopStiffness * (suspensionOffset - _upperStop);
      }

      return springForce;
    }

    /// <summary>
    /// Solves stiffness times (0 minus empty length) = rest force for the empty length, for example
    /// -4000 / 20000 = -0.2.
    /// </summary>
    private float ComputeSpringEmptyLength(float upperStop)
    {
      var springEmptyLength = 0.0f;

      // A stiffness of zero or below leaves the length at 0, which avoids dividing by zero.
      if (SpringStiffnessAtRest > 0.0f)
      {
        springEmptyLength = -SpringForceAtRest / SpringStiffnessAtRest;
      }
      return springEmptyLength;
    }

    /// <summary>
    /// Computes the spring-plus-damper impulse along the contact normal, unless the strut rests in
    /// the lower stop. The load impulse is set separately from ground proximity, so it is produced
    /// even while in the lower stop.
    /// </summary>
    private void SimulateSuspension(float timeStep, ContactInfos contactInfos, ref NativeVehicleDynamics nativeDynamics)
    {
      var isSaturatedByLowerStop = IsIntoLowerStop;

      if (!isSaturatedByLowerStop)
      {
        // The cosine between the contact normal and the suspension normal. It scales both the
        // measured damper velocity and the output impulse, so a contact tilted 60 degrees
        // contributes half of each.
        var resetVerticalMisalignment = math.dot(contactInfos.ContactNormal, Normal);
        var velocityAtLocalAnchor = nativeDynamics.GetVelocityAtLocalAnchor(contactInfos.ContactLocalAnchor);
        _damperVelocity = resetVerticalMisalignment * math.dot(velocityAtLocalAnchor, contactInfos.ContactNormal);
        // Converts the contact's local anchor into the vector form that PostSimulate later passes
        // to AddImpulseAtAnchor.
        _suspensionImpulseAnchor = nativeDynamics.GetVector(contactInfos.ContactLocalAnchor);

        var force = SpringForce + ClampedDamperForce;
        // Force times step gives an impulse, for example a net force of 5000 N over 0.02 s with a
        // factor of 1 gives 100 along the contact normal.
        _suspensionImpulse = contactInfos.ContactNormal * resetVerticalMisalignment * force * timeStep;
      }
      else
      {
        // In this branch _damperVelocity and _suspensionImpulseAnchor keep their previous values,
        // so the Damping and DamperForce readings reflect the last step outside the stop.
        _suspensionImpulse = Vector3.zero;
        _suspensionAngularImpulse = Vector3.zero;
      }

      // Only the ground-proximity test decides the load, independent of the lower stop branch
      // above.
      if (!contactInfos.IsFarFromGround)
      {
        _loadImpulse = ComputeLoadImpulse(SpringForceAtRest, timeStep, _aeroLoadImpulse);
      }
      else
      {
        _loadImpulse = 0;
      }
    }

    /// <summary>
    /// Any change of the rest force must go through here so that _springEmptyLength stays
    /// consistent with it and with the current stiffness.
    /// </summary>
    internal void SetSpringForceAtRest(float springForceAtRest)
    {
      _springForceAtRest = springForceAtRest;
      _springEmptyLength = ComputeSpringEmptyLength(_upperStop);
    }

    /// <summary>
    /// Finds one impulse along the given direction. normalDiff is the negated anchor velocity along
    /// the direction, and the magnitude is chosen so that it times normalEffect equals normalDiff.
    /// A zero normalEffect gives an infinite or NaN result under float division.
    /// </summary>
    public static void ComputeUpperStopConstraints(float3 localAnchor, float3 direction, in NativeVehicleDynamics nativeDynamics, out float3 constraintImpulse)
    {
      float3 anchorVector, linearImpactVector, angularImpactVector;
      float normalDiff, normalEffect;

      anchorVector = nativeDynamics.GetVector(localAnchor);
      linearImpactVector = float3.zero;
      angularImpactVector = float3.zero;
      normalDiff = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector), direction);
      // Only the angular output of GetVelocityOffset is projected onto the direction; the linear
      // output is filled but not read afterwards.
      nativeDynamics.GetVelocityOffset(anchorVector, direction, offsetDirection: anchorVector,
          ref angularImpactVector, ref linearImpactVector);
      normalEffect = math.dot(angularImpactVector, direction);
      constraintImpulse = normalDiff / normalEffect * direction;
    }

    /// <summary>
    /// Two-anchor version. Each normalEffect entry projects onto one anchor's direction the
    /// response that GetVelocityOffset gives for one anchor's impulse, coupling the two constraints
    /// so that both impulse magnitudes are solved together.
    /// </summary>
    public static void ComputeUpperStopConstraints(
        float3 localAnchor1, float3 localAnchor2,
        in float3 direction1, float3 direction2,
        in NativeVehicleDynamics nativeDynamics,
        out float3 constraintImpulse1, out float3 constraintImpulse2)
    {
      float3 anchorVector1, anchorVector2,
          linearImpactVector11, angularImpactVector11,
          linearImpactVector12, angularImpactVector12,
          linearImpactVector21, angularImpactVector21,
          linearImpactVector22, angularImpactVector22;
      float normalDiff1, normalDiff2,
          normalEffect11, normalEffect12,
          normalEffect21, normalEffect22,
          determinant1, determinant2, determinantD;

      anchorVector1 = nativeDynamics.GetVector(localAnchor1);
      anchorVector2 = nativeDynamics.GetVector(localAnchor2);

      linearImpactVector11 = float3.zero;
      angularImpactVector11 = float3.zero;
      linearImpactVector12 = float3.zero;
      angularImpactVector12 = float3.zero;

      linearImpactVector21 = float3.zero;
      angularImpactVector21 = float3.zero;
      linearImpactVector22 = float3.zero;
      angularImpactVector22 = float3.zero;

      normalDiff1 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector1), direction1);
      normalDiff2 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector2), direction2);

      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector1,
          ref angularImpactVector11, ref linearImpactVector11);
      normalEffect11 = math.dot(angularImpactVector11, direction1);

      // normalEffect12 is the response of anchor 2's impulse, measured at anchor 1 along
      // direction1, which fills the off-diagonal term of the first row.
      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector1,
          ref angularImpactVector12, ref linearImpactVector12);
      normalEffect12 = math.dot(angularImpactVector12, direction1);

      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector2,
          ref angularImpactVector21, ref linearImpactVector21);
      normalEffect21 = math.dot(angularImpactVector21, direction2);

      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector2,
          ref angularImpactVector22, ref linearImpactVector22);
      normalEffect22 = math.dot(angularImpactVector22, direction2);

      // Replacing one column of the coefficient matrix with the normalDiff values and dividing by
      // the full determinant is Cramer's rule. determinant1 and determinant2 give the first and
      // second unknowns.
      determinant1 = Drasario.DOTS.MathUtils.Determinant2x2(normalDiff1, normalEffect12, normalDiff2, normalEffect22);
      determinant2 = Drasario.DOTS.MathUtils.Determinant2x2(normalEffect11, normalDiff1, normalEffect21, normalDiff2);
      // If the two constraint rows are linearly dependent, determinantD is zero and both impulses
      // become infinite or NaN.
      determinantD = Drasario.DOTS.MathUtils.Determinant2x2(normalEffect11, normalEffect12, normalEffect21, normalEffect22);
      constraintImpulse1 = determinant1 / determinantD * direction1;
      constraintImpulse2 = determinant2 / determinantD * direction2;
    }

    /// <summary>
    /// Four-anchor version of the same solve. Here normalEffectIJ holds the response of anchor I's
    /// impulse measured at anchor J along direction J, the reverse index order of the two-anchor
    /// overload, so the matrices below list each normalEffect with its indices swapped.
    /// </summary>
    public static void ComputeUpperStopConstraints(
        float3 localAnchor1, float3 localAnchor2, float3 localAnchor3, float3 localAnchor4,
        float3 direction1, float3 direction2, float3 direction3, float3 direction4,
        in NativeVehicleDynamics nativeDynamics,
        out float3 constraintImpulse1, out float3 constraintImpulse2, out float3 constraintImpulse3, out float3 constraintImpulse4)
    {
      float3 anchorVector1, anchorVector2, anchorVector3, anchorVector4,
          linearImpactVector11, angularImpactVector11,
          linearImpactVector12, angularImpactVector12,
          linearImpactVector13, angularImpactVector13,
          linearImpactVector14, angularImpactVector14,
          linearImpactVector21, angularImpactVector21,
          linearImpactVector22, angularImpactVector22,
          linearImpactVector23, angularImpactVector23,
          linearImpactVector24, angularImpactVector24,
          linearImpactVector31, angularImpactVector31,
          linearImpactVector32, angularImpactVector32,
          linearImpactVector33, angularImpactVector33,
          linearImpactVector34, angularImpactVector34,
          linearImpactVector41, angularImpactVector41,
          linearImpactVector42, angularImpactVector42,
          linearImpactVector43, angularImpactVector43,
          linearImpactVector44, angularImpactVector44;
      float normalDiff1, normalDiff2, normalDiff3, normalDiff4,
          normalEffect11, normalEffect12, normalEffect13, normalEffect14,
          normalEffect21, normalEffect22, normalEffect23, normalEffect24,
          normalEffect31, normalEffect32, normalEffect33, normalEffect34,
          normalEffect41, normalEffect42, normalEffect43, normalEffect44,
          determinant1, determinant2, determinant3, determinant4,
          determinantD;

      // Compute the 4 anchors
      anchorVector1 = nativeDynamics.GetVector(localAnchor1);
      // All four anchors are converted first because every one of them is used as both an impulse
      // source and a measurement point below.
      anchorVector2 = nativeDynamics.GetVector(localAnchor2);
      anchorVector3 = nativeDynamics.GetVector(localAnchor3);
      anchorVector4 = nativeDynamics.GetVector(localAnchor4);

      linearImpactVector11 = float3.zero;
      angularImpactVector11 = float3.zero;
      linearImpactVector12 = float3.zero;
      angularImpactVector12 = float3.zero;
      linearImpactVector13 = float3.zero;
      angularImpactVector13 = float3.zero;
      linearImpactVector14 = float3.zero;
      angularImpactVector14 = float3.zero;

      linearImpactVector21 = float3.zero;
      angularImpactVector21 = float3.zero;
      linearImpactVector22 = float3.zero;
      angularImpactVector22 = float3.zero;
      linearImpactVector23 = float3.zero;
      angularImpactVector23 = float3.zero;
      linearImpactVector24 = float3.zero;
      angularImpactVector24 = float3.zero;

      linearImpactVector31 = float3.zero;
      angularImpactVector31 = float3.zero;
      linearImpactVector32 = float3.zero;
      angularImpactVector32 = float3.zero;
      linearImpactVector33 = float3.zero;
      angularImpactVector33 = float3.zero;
      linearImpactVector34 = float3.zero;
      angularImpactVector34 = float3.zero;

      linearImpactVector41 = float3.zero;
      angularImpactVector41 = float3.zero;
      linearImpactVector42 = float3.zero;
      angularImpactVector42 = float3.zero;
      linearImpactVector43 = float3.zero;
      angularImpactVector43 = float3.zero;
      linearImpactVector44 = float3.zero;
      angularImpactVector44 = float3.zero;

      // Get velocities
      normalDiff1 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector1), direction1);
      normalDiff2 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector2), direction2);
      normalDiff3 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector3), direction3);
      normalDiff4 = -math.dot(nativeDynamics.GetVelocityAtAnchor(anchorVector4), direction4);

      // Emulate 1 impulses
      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector1,
          ref angularImpactVector11, ref linearImpactVector11);
      // Each group fixes the measurement anchor (offsetDirection) and its direction, and varies
      // the impulse source across anchors one to four, giving one matrix row per group.
      normalEffect11 = math.dot(angularImpactVector11, direction1);

      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector1,
          ref angularImpactVector21, ref linearImpactVector21);
      normalEffect21 = math.dot(angularImpactVector21, direction1);

      nativeDynamics.GetVelocityOffset(anchorVector3, direction3, offsetDirection: anchorVector1,
          ref angularImpactVector31, ref linearImpactVector31);
      normalEffect31 = math.dot(angularImpactVector31, direction1);

      nativeDynamics.GetVelocityOffset(anchorVector4, direction4, offsetDirection: anchorVector1,
          ref angularImpactVector41, ref linearImpactVector41);
      normalEffect41 = math.dot(angularImpactVector41, direction1);

      // Emulate 2 impulses
      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector2,
          ref angularImpactVector12, ref linearImpactVector12);
      normalEffect12 = math.dot(angularImpactVector12, direction2);

      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector2,
          ref angularImpactVector22, ref linearImpactVector22);
      normalEffect22 = math.dot(angularImpactVector22, direction2);

      nativeDynamics.GetVelocityOffset(anchorVector3, direction3, offsetDirection: anchorVector2,
          ref angularImpactVector32, ref linearImpactVector32);
      normalEffect32 = math.dot(angularImpactVector32, direction2);

      nativeDynamics.GetVelocityOffset(anchorVector4, direction4, offsetDirection: anchorVector2,
          ref angularImpactVector42, ref linearImpactVector42);
      normalEffect42 = math.dot(angularImpactVector42, direction2);

      // Emulate 3 impulses
      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector3,
          ref angularImpactVector13, ref linearImpactVector13);
      normalEffect13 = math.dot(angularImpactVector13, direction3);

      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector3,
          ref angularImpactVector23, ref linearImpactVector23);
      normalEffect23 = math.dot(angularImpactVector23, direction3);

      nativeDynamics.GetVelocityOffset(anchorVector3, direction3, offsetDirection: anchorVector3,
          ref angularImpactVector33, ref linearImpactVector33);
      normalEffect33 = math.dot(angularImpactVector33, direction3);

      nativeDynamics.GetVelocityOffset(anchorVector4, direction4, offsetDirection: anchorVector3,
          ref angularImpactVector43, ref linearImpactVector43);
      normalEffect43 = math.dot(angularImpactVector43, direction3);

      // Emulate 4 impulses
      nativeDynamics.GetVelocityOffset(anchorVector1, direction1, offsetDirection: anchorVector4,
          ref angularImpactVector14, ref linearImpactVector14);
      normalEffect14 = math.dot(angularImpactVector14, direction4);

      nativeDynamics.GetVelocityOffset(anchorVector2, direction2, offsetDirection: anchorVector4,
          ref angularImpactVector24, ref linearImpactVector24);
      normalEffect24 = math.dot(angularImpactVector24, direction4);

      nativeDynamics.GetVelocityOffset(anchorVector3, direction3, offsetDirection: anchorVector4,
          ref angularImpactVector34, ref linearImpactVector34);
      normalEffect34 = math.dot(angularImpactVector34, direction4);

      nativeDynamics.GetVelocityOffset(anchorVector4, direction4, offsetDirection: anchorVector4,
          ref angularImpactVector44, ref linearImpactVector44);
      normalEffect44 = math.dot(angularImpactVector44, direction4);

      // Each numerator matrix is determinantD with one column replaced by the normalDiff column;
      // the column that is swapped matches the unknown being solved.
      determinant1 = Drasario.DOTS.MathUtils.Determinant4x4(
          normalDiff1, normalEffect21, normalEffect31, normalEffect41,
          normalDiff2, normalEffect22, normalEffect32, normalEffect42,
          normalDiff3, normalEffect23, normalEffect33, normalEffect43,
          normalDiff4, normalEffect24, normalEffect34, normalEffect44);

      determinant2 = Drasario.DOTS.MathUtils.Determinant4x4(
          normalEffect11, normalDiff1, normalEffect31, normalEffect41,
          normalEffect12, normalDiff2, normalEffect32, normalEffect42,
          normalEffect13, normalDiff3, normalEffect33, normalEffect43,
          normalEffect14, normalDiff4, normalEffect34, normalEffect44);

      determinant3 = Drasario.DOTS.MathUtils.Determinant4x4(
          normalEffect11, normalEffect21, normalDiff1, normalEffect41,
          normalEffect12, normalEffect22, normalDiff2, normalEffect42,
          normalEffect13, normalEffect23, normalDiff3, normalEffect43,
          normalEffect14, normalEffect24, normalDiff4, normalEffect44);

      determinant4 = Drasario.DOTS.MathUtils.Determinant4x4(
          normalEffect11, normalEffect21, normalEffect31, normalDiff1,
          normalEffect12, normalEffect22, normalEffect32, normalDiff2,
          normalEffect13, normalEffect23, normalEffect33, normalDiff3,
          normalEffect14, normalEffect24, normalEffect34, normalDiff4);

      determinantD = Drasario.DOTS.MathUtils.Determinant4x4(
          normalEffect11, normalEffect21, normalEffect31, normalEffect41,
          normalEffect12, normalEffect22, normalEffect32, normalEffect42,
          normalEffect13, normalEffect23, normalEffect33, normalEffect43,
          normalEffect14, normalEffect24, normalEffect34, normalEffect44);

      // Each scalar solution is applied along its own direction. A zero determinantD makes all
      // four results infinite or NaN together.
      constraintImpulse1 = determinant1 / determinantD * direction1;
      constraintImpulse2 = determinant2 / determinantD * direction2;
      constraintImpulse3 = determinant3 / determinantD * direction3;
      constraintImpulse4 = determinant4 / determinantD * direction4;
    }

    /// <summary>
    /// Same clearing as Init except that _flags is kept, so a broken joint or a stop bit survives a
    /// Reset.
    /// </summary>
    internal void Reset()
    {
      _normal = Vector3.up;
      _loadImpulse = 0;
      _aeroLoadImpulse = 0.0f;
      _suspensionImpulse = Vector3.zero;
      _suspensionAngularImpulse = Vector3.zero;
      _normalOffset = 0;
      _normalVelocity = 0;
      _damperVelocity = 0;
      _loadCoefficient = 0;
    }
  }
}
