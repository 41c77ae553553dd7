/*
 * Turns one authored physics material description into a value-type record that DOTS code can hold
 * and query. The constructor copies the scalar settings and converts each authored curve into a
 * Persistent native curve, or a shared default when the curve is missing or rejected. It also
 * seeds a random generator from the GUID. The query methods evaluate those curves against
 * velocity, impact angle or travelled distance, and the category checks pass the stored category
 * to PhysicsMaterialExtraInfosHelper. Among the query methods, only the randomized ground-offset
 * method changes state: it advances the generator and both multipliers each time a period ends.
 * Dispose releases every curve and must be the last call made on the struct.
 */
using System;
using System.Numerics;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Serialization;

namespace Drasario.Physics.DOTS
{
    /// <summary>
    /// Per-material driving data built once from authored settings; curve fields own Persistent
    /// native memory, so exactly one copy must call Dispose and no copy may evaluate curves
    /// afterwards.
    /// </summary>
    public struct PhysicsMaterialExtraInfosBlob : IEquatable<PhysicsMaterialExtraInfosBlob>
    {
		/// <summary>
		/// Sole identity of the struct: equality compares only this value, so two blobs with the
		/// same GUID count as equal even if their settings differ.
		/// </summary>
		private Guid _physicsMaterialExtraInfosGUID;
    
		/// <summary>
		/// Read only by the four category checks and the MaterialCategory property; each check
		/// passes it to PhysicsMaterialExtraInfosHelper.
		/// </summary>
		private PhysicsMaterialCategory _materialCategory;
		/// <summary>
		/// Friction and restitution are stored as value and combine-policy pairs, taken from the
		/// authored Friction and Restitution settings.
		/// </summary>
		private float _frictionCoefficient;
		private Unity.Physics.Material.CombinePolicy _frictionCombinePolicy;
		private float _restitutionCoefficient;
		private Unity.Physics.Material.CombinePolicy _restitutionCombinePolicy;

		/// <summary>
		/// Both extra-friction curves are looked up by velocity in km/h, one for the longitudinal
		/// axis and one for the lateral axis.
		/// </summary>
		private NativeCurve _longitudinalExtraFrictionScaleCurve;
		private NativeCurve _lateralExtraFrictionScaleCurve;
    
		/// <summary>
		/// Looked up by an impact angle that GetLongitudinalImpactRatioByAngleInDegCurve keeps
		/// between 0 and 90 degrees.
		/// </summary>
		private NativeCurve _longitudinalImpactRatioByAngleInDegCurve;
		/// <summary>
		/// Looked up by longitudinal velocity in km/h, separately from the angle-based curve above.
		/// </summary>
		private NativeCurve _longitudinalImpactRatioCurve;
		
		private NativeCurve _lateralImpactRatioCurve;
		
		/// <summary>
		/// The damping curves are looked up by velocity in km/h, through their own longitudinal and
		/// lateral getters.
		/// </summary>
		private NativeCurve _longitudinalDampingRatioCurve;
		private NativeCurve _lateralDampingRatioCurve;
    
		/// <summary>
		/// This scalar and the three friction coefficients below are copied unchanged near the end
		/// of the constructor and are only read back through properties.
		/// </summary>
		private float _extraLateralStoppingDurationScale;

		private float _staticLongitudinalFrictionCoefficient;
		private float _staticLateralFrictionCoefficient;
		private float _wetnessFrictionCoefficient;

		/// <summary>
		/// Its Period sets the distanceToRemove reported by the randomized ground-offset method
		/// when a period is crossed.
		/// </summary>
		private NativePeriodicCurve _groundOffsetByDistanceCurve;
		/// <summary>
		/// Always at least 0.5 after construction; only exposed through
		/// GroundOffsetLerpingDistance.
		/// </summary>
		private float _groundOffsetLerpingDistance;
		/// <summary>
		/// Held by value, so each copy of the struct advances its own random sequence; copies made
		/// before a period wrap diverge from the original afterwards.
		/// </summary>
		private Unity.Mathematics.Random _randomGenerator;
		/// <summary>
		/// Its current value divides the distance before the periodic curve is evaluated, and a new
		/// value is drawn from _randomGenerator each time a period ends.
		/// </summary>
		private NativeRandomMultiplier _distanceMultiplier;
		/// <summary>
		/// Its current value scales the curve output, and it is redrawn right after
		/// _distanceMultiplier from the same generator.
		/// </summary>
		private NativeRandomMultiplier _amplitudeMutiplier;
    
		/// <summary>
		/// These eight speed-point scalars are exposed through properties;
		/// GetOscillationCoefficients reads the curves below instead of these values.
		/// </summary>
		private float _pitchOscillationAmplitudeAt50Kmph;
		private float _pitchOscillationAmplitudeAt200Kmph;
		private float _pitchOscillationFrequencyAt50Kmph;
		private float _pitchOscillationFrequencyAt200Kmph;
        
		private float _rollOscillationAmplitudeAt50Kmph;
		private float _rollOscillationAmplitudeAt200Kmph;
		private float _rollOscillationFrequencyAt50Kmph;
		private float _rollOscillationFrequencyAt200Kmph;
        
		/// <summary>
		/// Each oscillation curve is evaluated with the same velocity in km/h inside
		/// GetOscillationCoefficients.
		/// </summary>
		private NativeCurve _pitchOscillationAmplitudeVersusVelocityInKmphCurve;
		private NativeCurve _pitchOscillationFrequencyVersusVelocityInKmphCurve;
        
		private NativeCurve _rollOscillationAmplitudeVersusVelocityInKmphCurve;
		private NativeCurve _rollOscillationFrequencyVersusVelocityInKmphCurve;
        
		private NativeCurve _rollOscillationHighFrequencyVersusVelocityInKmphCurve;
		/// <summary>
		/// Stored apart from the high-frequency curve and not applied to that curve's output
		/// anywhere in this struct.
		/// </summary>
		private float _rollOscillationHighFrequencyMultiplier;
        
		/// <summary>
		/// Copied from the authored settings as the last step of the constructor.
		/// </summary>
		private Common.BitArray _bitArray;
        
        public static readonly Guid EMPTY_GUID = Guid.Empty;
        
        /// <summary>
        /// The value that IEquatable equality compares.
        /// </summary>
        public Guid GUID => _physicsMaterialExtraInfosGUID;
        public PhysicsMaterialCategory MaterialCategory => _materialCategory;
        public float FrictionCoefficient => _frictionCoefficient;
        public Unity.Physics.Material.CombinePolicy FrictionCombinePolicy => _frictionCombinePolicy;
        public float RestitutionCoefficient => _restitutionCoefficient;
        public Unity.Physics.Material.CombinePolicy RestitutionCombinePolicy => _restitutionCombinePolicy;
        
        public float PitchOscillationAmplitudeAt50Kmph => _pitchOscillationAmplitudeAt50Kmph;
        public float PitchOscillationAmplitudeAt200Kmph => _pitchOscillationAmplitudeAt200Kmph;
        public float PitchOscillationFrequencyAt50Kmph => _pitchOscillationFrequencyAt50Kmph;
        public float PitchOscillationFrequencyAt200Kmph => _pitchOscillationFrequencyAt200Kmph;
        
        public float RollOscillationAmplitudeAt50Kmph => _rollOscillationAmplitudeAt50Kmph;
        public float RollOscillationAmplitudeAt200Kmph => _rollOscillationAmplitudeAt200Kmph;
        public float RollOscillationFrequencyAt50Kmph => _rollOscillationFrequencyAt50Kmph;
        public float RollOscillationFrequencyAt200Kmph => _rollOscillationFrequencyAt200Kmph;
        
        public float RollOscillationHighFrequencyMultiplier => _rollOscillationHighFrequencyMultiplier;
        
        public float ExtraLateralStoppingDurationScale => _extraLateralStoppingDurationScale;

        public float StaticLongitudinalFrictionCoefficient => _staticLongitudinalFrictionCoefficient;
        public float StaticLateralFrictionCoefficient => _staticLateralFrictionCoefficient;
        public float WetnessFrictionCoefficient => _wetnessFrictionCoefficient;
        public float GroundOffsetLerpingDistance => _groundOffsetLerpingDistance;
        public BitArray BitArray => _bitArray;

        /// <summary>
        /// The authored settings object is dereferenced directly and must not be null. Every
        /// Persistent curve created here stays allocated until Dispose is called.
        /// </summary>
        public PhysicsMaterialExtraInfosBlob(Guid physicsMaterialExtraInfosGUID, PhysicsMaterialExtraInfos physicsMaterialExtraInfos)
        {
	        _physicsMaterialExtraInfosGUID = physicsMaterialExtraInfosGUID;

	        _materialCategory = physicsMaterialExtraInfos.MaterialCategory;
	        // Friction and Restitution are read as objects exposing Value and CombineMode.
	        _frictionCoefficient = physicsMaterialExtraInfos.Friction.Value;
	        _frictionCombinePolicy = physicsMaterialExtraInfos.Friction.CombineMode;
	        _restitutionCoefficient = physicsMaterialExtraInfos.Restitution.Value;
	        _restitutionCombinePolicy = physicsMaterialExtraInfos.Restitution.CombineMode;

	        // A null curve falls back to NativeCurve.DEFAULT instead of allocating, so every curve
	        // field is always assigned and Dispose can run on all of them.
	        if (physicsMaterialExtraInfos.LongitudinalExtraFrictionScaleByKmphCurve != null)
	        {
		        // Allocated with Allocator.Persistent so the curve outlives the frame and can be
		        // read by later jobs or systems until Dispose.
		        _longitudinalExtraFrictionScaleCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LongitudinalExtraFrictionScaleByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _longitudinalExtraFrictionScaleCurve = NativeCurve.DEFAULT;
	        }
	        
	        if (physicsMaterialExtraInfos.LateralExtraFrictionScaleByKmphCurve != null)
	        {
		        _lateralExtraFrictionScaleCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LateralExtraFrictionScaleByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _lateralExtraFrictionScaleCurve = NativeCurve.DEFAULT;
	        }
	        
	        // The source property name is used exactly as the settings type declares it.
	        if (physicsMaterialExtraInfos.LongitudinalIpactRationByAngleInDegCurve != null)
	        {
		        _longitudinalImpactRatioByAngleInDegCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LongitudinalIpactRationByAngleInDegCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _longitudinalImpactRatioByAngleInDegCurve = NativeCurve.DEFAULT;
	        }

	        // The remaining velocity curves follow the same pattern: a non-null source is
	        // converted, and a null source falls back to the default.
	        if (physicsMaterialExtraInfos.LongitudinalImpactRatioByKmphCurve != null)
	        {
		        _longitudinalImpactRatioCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LongitudinalImpactRatioByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _longitudinalImpactRatioCurve = NativeCurve.DEFAULT;
	        }

	        if (physicsMaterialExtraInfos.LateralImpactRatioByKmphCurve != null)
	        {
		        _lateralImpactRatioCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LateralImpactRatioByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _lateralImpactRatioCurve = NativeCurve.DEFAULT;
	        }

	        if (physicsMaterialExtraInfos.LongitudinalDampingRatioByKmphCurve != null)
	        {
		        _longitudinalDampingRatioCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LongitudinalDampingRatioByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _longitudinalDampingRatioCurve = NativeCurve.DEFAULT;
	        }
	        
	        if (physicsMaterialExtraInfos.LateralDampingRatioByKmphCurve != null)
	        {
		        _lateralDampingRatioCurve = new NativeCurve(
			        physicsMaterialExtraInfos.LateralDampingRatioByKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _lateralDampingRatioCurve = NativeCurve.DEFAULT;
	        }

	        // An empty curve is treated like a missing one, since a periodic curve with no keys
	        // has no period to wrap on.
	        if (physicsMaterialExtraInfos.GroundOffsetByDistanceCurve != null &&
	            physicsMaterialExtraInfos.GroundOffsetByDistanceCurve.length != 0)
	        {
		        // A periodic curve wraps distance over its Period instead of clamping at the last
		        // key.
		        _groundOffsetByDistanceCurve = new NativePeriodicCurve(
			        physicsMaterialExtraInfos.GroundOffsetByDistanceCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _groundOffsetByDistanceCurve = NativePeriodicCurve.DEFAULT;
	        }

	        // Clamped to at least 0.5 so the lerping distance can never be zero or negative.
	        _groundOffsetLerpingDistance = math.max(physicsMaterialExtraInfos.GroundOffsetLerpingDistance, 0.5f);
	        // Seeds the generator from the GUID so the same material always produces the same
	        // random sequence.
	        BigInteger hashCode = new BigInteger(_physicsMaterialExtraInfosGUID.ToByteArray());
	        // Folds the high bits onto the low ones and keeps 32 bits, giving a uint seed.
	        uint initialSeed = (uint)((hashCode ^ (hashCode >> 32)) & uint.MaxValue);
	        // Only the first eight bytes of the GUID's byte array affect the seed. For example, if
	        // those bytes hold the value 0x0000000200000005, the seed is 5 XOR 2 = 7.
	        _randomGenerator = new Unity.Mathematics.Random(initialSeed);
	        // Both multipliers are built from authored settings and later draw their values from
	        // the shared _randomGenerator.
	        _distanceMultiplier = new NativeRandomMultiplier(physicsMaterialExtraInfos.DistanceMultiplier);
	        _amplitudeMutiplier = new NativeRandomMultiplier(physicsMaterialExtraInfos.AmplitudeMultiplier);

	        // Speed-point oscillation scalars are copied as authored, with no validation.
	        _pitchOscillationAmplitudeAt50Kmph = physicsMaterialExtraInfos.PitchOscillationAmplitudeAt50Kmph;
	        _pitchOscillationAmplitudeAt200Kmph = physicsMaterialExtraInfos.PitchOscillationAmplitudeAt200Kmph;
	        _pitchOscillationFrequencyAt50Kmph = physicsMaterialExtraInfos.PitchOscillationFrequencyAt50Kmph;
	        _pitchOscillationFrequencyAt200Kmph = physicsMaterialExtraInfos.PitchOscillationFrequencyAt200Kmph;
            
	        _rollOscillationAmplitudeAt50Kmph = physicsMaterialExtraInfos.RollOscillationAmplitudeAt50Kmph;
	        _rollOscillationAmplitudeAt200Kmph = physicsMaterialExtraInfos.RollOscillationAmplitudeAt200Kmph;
	        _rollOscillationFrequencyAt50Kmph = physicsMaterialExtraInfos.RollOscillationFrequencyAt50Kmph;
	        _rollOscillationFrequencyAt200Kmph = physicsMaterialExtraInfos.RollOscillationFrequencyAt200Kmph;
	        _rollOscillationHighFrequencyMultiplier = physicsMaterialExtraInfos.RollOscillationHighFrequencyMultiplier;

	        // These curves are checked with IsValidAnimationCurve rather than a null test, so a
	        // curve that helper rejects also falls back to the default.
	        if (AnimationCurveHelper.IsValidAnimationCurve(physicsMaterialExtraInfos.PitchOscillationAmplitudeVersusVelocityInKmphCurve))
	        {
		        // IsValidAnimationCurve decides which curves are kept; any curve it rejects is
		        // replaced by NativeCurve.DEFAULT, and Dispose still runs on it.
		        _pitchOscillationAmplitudeVersusVelocityInKmphCurve = new NativeCurve(
			        physicsMaterialExtraInfos.PitchOscillationAmplitudeVersusVelocityInKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _pitchOscillationAmplitudeVersusVelocityInKmphCurve = NativeCurve.DEFAULT;
	        }

	        if (AnimationCurveHelper.IsValidAnimationCurve(physicsMaterialExtraInfos.PitchOscillationFrequencyVersusVelocityInKmphCurve))
	        {
		        _pitchOscillationFrequencyVersusVelocityInKmphCurve = new NativeCurve(
			        physicsMaterialExtraInfos.PitchOscillationFrequencyVersusVelocityInKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _pitchOscillationFrequencyVersusVelocityInKmphCurve = NativeCurve.DEFAULT;
	        }

	        if (AnimationCurveHelper.IsValidAnimationCurve(physicsMaterialExtraInfos.RollOscillationAmplitudeVersusVelocityInKmphCurve))
	        {
		        _rollOscillationAmplitudeVersusVelocityInKmphCurve = new NativeCurve(
			        physicsMaterialExtraInfos.RollOscillationAmplitudeVersusVelocityInKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _rollOscillationAmplitudeVersusVelocityInKmphCurve = NativeCurve.DEFAULT;
	        }

	        if (AnimationCurveHelper.IsValidAnimationCurve(physicsMaterialExtraInfos.RollOscillationFrequencyVersusVelocityInKmphCurve))
	        {
		        _rollOscillationFrequencyVersusVelocityInKmphCurve = new NativeCurve(
			        physicsMaterialExtraInfos.RollOscillationFrequencyVersusVelocityInKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _rollOscillationFrequencyVersusVelocityInKmphCurve = NativeCurve.DEFAULT;
	        }
	        // Uses the same validity test as the other oscillation curves.
	        if (AnimationCurveHelper.IsValidAnimationCurve(physicsMaterialExtraInfos.RollOscillationHighFrequencyVersusVelocityInKmphCurve))
	        {
		        _rollOscillationHighFrequencyVersusVelocityInKmphCurve = new NativeCurve(
			        physicsMaterialExtraInfos.RollOscillationHighFrequencyVersusVelocityInKmphCurve, Unity.Collections.Allocator.Persistent);
	        }
	        else
	        {
		        _rollOscillationHighFrequencyVersusVelocityInKmphCurve = NativeCurve.DEFAULT;
	        }
	        
	        // Plain scalar copies with no clamping, unlike the ground offset lerping distance.
	        _extraLateralStoppingDurationScale = physicsMaterialExtraInfos.ExtraLateralStoppingDurationScale;
	        _staticLongitudinalFrictionCoefficient = physicsMaterialExtraInfos.StaticLongitudinalFrictionCoefficient;
	        _staticLateralFrictionCoefficient = physicsMaterialExtraInfos.StaticLateralFrictionCoefficient;
	        _wetnessFrictionCoefficient = physicsMaterialExtraInfos.WetnessFrictionCoefficient;
	        _bitArray = physicsMaterialExtraInfos.BitArray;
        }
        
        /// <summary>
        /// Depends only on _materialCategory, as do IsOnRoadSide, IsWall and IsValid below.
        /// </summary>
        public bool IsGround()
        {
	        return PhysicsMaterialExtraInfosHelper.IsGround(_materialCategory);
        }
        
        public bool IsOnRoadSide()
        {
	        return PhysicsMaterialExtraInfosHelper.IsOnRoadSide(_materialCategory);
        }
        
        public bool IsWall()
        {
	        return PhysicsMaterialExtraInfosHelper.IsWall(_materialCategory);
        }
        
        public bool IsValid()
        {
	        return PhysicsMaterialExtraInfosHelper.IsValid(_materialCategory);
        }
        
        /// <summary>
        /// When no curve was authored, the result is whatever NativeCurve.DEFAULT evaluates to at
        /// this velocity.
        /// </summary>
        public float GetLongitudinalExtraFrictionScaleFromVelocity(float longitudinalVelocityInKmph)
        {
	        return _longitudinalExtraFrictionScaleCurve.Evaluate(longitudinalVelocityInKmph);
        }
        
        public float GetLateralExtraFrictionScaleFromVelocity(float lateralVelocityInKmph)
        {
	        return _lateralExtraFrictionScaleCurve.Evaluate(lateralVelocityInKmph);
        }
        
        /// <summary>
        /// Both vectors are expected to be unit length, so their dot product lies between -1 and 1.
        /// For example, a dot product of 0.5 or -0.5 gives 60 degrees.
        /// </summary>
        public float GetLongitudinalImpactRatioByAngleInDegCurve(
	        float3 impactTangent, float3 dynamicsForward)
        {
	        // The absolute dot product maps both directions of the tangent to one angle, so the
	        // result stays within 0 to 90 degrees: parallel gives 0, perpendicular gives 90.
	        float angle = math.acos(math.abs(math.dot(impactTangent, dynamicsForward))) * Constants.RadToDeg;
	        // The curve is read over 0 to 90 degrees only, because the angle above never leaves
	        // that range.
	        return _longitudinalImpactRatioByAngleInDegCurve.Evaluate(angle);
        }

        /// <summary>
        /// Uses a separate curve from the angle-based ratio; callers combine the two results as
        /// they need.
        /// </summary>
        public float GetLongitudinalImpactRatioFromVelocityInKmph(float longitudinalVelocityInKmph)
        {
	        return _longitudinalImpactRatioCurve.Evaluate(longitudinalVelocityInKmph);
        }
        
        /// <summary>
        /// Evaluates the lateral impact curve by lateral velocity in km/h.
        /// </summary>
        public float GetLateralImpactCoefficientRatioFromVelocity(float lateralVelocityInKmph)
        {
	        return _lateralImpactRatioCurve.Evaluate(lateralVelocityInKmph);
        }
        
        public float GetLongitudinalDampingRatioFromVelocity(float longitudinalVelocityInKmph)
        {
	        return _longitudinalDampingRatioCurve.Evaluate(longitudinalVelocityInKmph);
        }
        
        public float GetLateralDampingRatioFromVelocity(float lateralVelocityInKmph)
        {
	        return _lateralDampingRatioCurve.Evaluate(lateralVelocityInKmph);
        }

        /// <summary>
        /// Evaluates the raw periodic curve with no random scaling and no state change, unlike the
        /// randomized variant below.
        /// </summary>
        public float GetGroundOffSetCoefficientFromDistance(float distance)
        {
	        NativePeriodicCurve.TimeAbscissaBound timeAbscissaBound;
	        // The bound reported by the curve is discarded, so crossing a period triggers no
	        // rewind and no redraw here.
	        return _groundOffsetByDistanceCurve.Evaluate(distance, out timeAbscissaBound);
        }
        
        /// <summary>
        /// Mutates the multipliers when a period ends, so it must be called on the stored instance,
        /// not a temporary copy, for the new values to persist.
        /// </summary>
        public float GetRandomGroundOffSetCoefficientFromDistance(float distance, out float distanceToRemove)
        {
	        // Stays 0 unless this evaluation ends a period, so callers can subtract it from their
	        // distance unconditionally.
	        distanceToRemove = 0;
	        NativePeriodicCurve.TimeAbscissaBound timeAbscissaBound;
	        // Dividing the distance by the multiplier stretches the period: a multiplier of 2
	        // makes a 10 m period span 20 m.
	        float value = _groundOffsetByDistanceCurve.Evaluate(
		        distance / _distanceMultiplier.CurrentRandomizedMultiplier, out timeAbscissaBound) *
	                      _amplitudeMutiplier.CurrentRandomizedMultiplier;
	        // Once the evaluation reaches the end of a period, the caller is told how far to
	        // rewind its distance, and new multipliers are drawn for the next period.
	        if (timeAbscissaBound == NativePeriodicCurve.TimeAbscissaBound.UpperThanTimeMax)
	        {
		        // Reported in stretched distance, matching the division above: period 10 times
		        // multiplier 2 gives 20.
		        distanceToRemove = _groundOffsetByDistanceCurve.Period *
		                           _distanceMultiplier.CurrentRandomizedMultiplier;
		        // The distance multiplier draws from the generator before the amplitude
		        // multiplier. Swapping these two statements would change which random values each
		        // one receives.
		        _distanceMultiplier.CurrentRandomizedMultiplier =
			        _distanceMultiplier.GenerateNextRandomizedMultiplier(ref _randomGenerator);
		        _amplitudeMutiplier.CurrentRandomizedMultiplier =
			        _amplitudeMutiplier.GenerateNextRandomizedMultiplier(ref _randomGenerator);
	        }
	        // The returned value was computed with the multipliers in effect before any redraw;
	        // the new ones apply from the next call.
	        return value;
        }
        
        /// <summary>
        /// Only the GUID decides equality; see the field comment.
        /// </summary>
        bool IEquatable<PhysicsMaterialExtraInfosBlob>.Equals(PhysicsMaterialExtraInfosBlob other)
        {
	        // The method is implemented explicitly, so only IEquatable-typed callers and generic
	        // comparers reach it. A call to Equals through object does not use it.
	        if (!_physicsMaterialExtraInfosGUID.Equals(other._physicsMaterialExtraInfosGUID))
	        {
		        return false;
	        }

	        return true;
        }

        /// <summary>
        /// Each coefficient is the raw curve output at this velocity; the speed-point scalars are
        /// not applied here.
        /// </summary>
        public void GetOscillationCoefficients(float velocityInKmph,
	        out float pitchAmplitudeCoefficient, out float pitchFrequencyCoefficient,
	        out float rollAmplitudeCoefficient, out float rollFrequencyCoefficient, out float rollHighFrequencyCoefficient)
        {
	        pitchAmplitudeCoefficient = _pitchOscillationAmplitudeVersusVelocityInKmphCurve.Evaluate(velocityInKmph);
	        pitchFrequencyCoefficient = _pitchOscillationFrequencyVersusVelocityInKmphCurve.Evaluate(velocityInKmph);
	        rollAmplitudeCoefficient = _rollOscillationAmplitudeVersusVelocityInKmphCurve.Evaluate(velocityInKmph);
	        rollFrequencyCoefficient = _rollOscillationFrequencyVersusVelocityInKmphCurve.Evaluate(velocityInKmph);
	        rollHighFrequencyCoefficient =
		        _rollOscillationHighFrequencyVersusVelocityInKmphCurve.Evaluate(velocityInKmph);
        }

        public override int GetHashCode()
        {
	        return base.GetHashCode();
        }

        /// <summary>
        /// Disposes every curve, including default ones; calling it on more than one copy of the
        /// same blob would free the same native memory twice.
        /// </summary>
        public void Dispose()
        {
	        // Each curve field is disposed exactly once per call, whether it was allocated or
	        // assigned the default.
	        _longitudinalExtraFrictionScaleCurve.Dispose();
	        _lateralExtraFrictionScaleCurve.Dispose();
	        
	        _longitudinalImpactRatioByAngleInDegCurve.Dispose();
	        _longitudinalImpactRatioCurve.Dispose();
	        _lateralImpactRatioCurve.Dispose();
	        _longitudinalDampingRatioCurve.Dispose();
	        _lateralDampingRatioCurve.Dispose();
	        // The periodic curve is released together with the plain curves; the random
	        // multipliers are not disposed here.
	        _groundOffsetByDistanceCurve.Dispose();
	        
	        _pitchOscillationAmplitudeVersusVelocityInKmphCurve.Dispose();
	        _pitchOscillationFrequencyVersusVelocityInKmphCurve.Dispose();
	        _rollOscillationAmplitudeVersusVelocityInKmphCurve.Dispose();
	        _rollOscillationFrequencyVersusVelocityInKmphCurve.Dispose();
	        _rollOscillationHighFrequencyVersusVelocityInKmphCurve.Dispose();
        }
    }
}
