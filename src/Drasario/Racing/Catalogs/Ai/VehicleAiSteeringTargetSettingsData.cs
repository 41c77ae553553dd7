/*
 * Holds how far ahead the steering target sits. The inputs are a curve mapping curvature radius to
 * a coefficient, a base distance interval, a velocity range, and the share given to the curvature
 * part. The curve goes into its own animation curve blob, and the other values go into the
 * steering target blob.
 */
using System;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiSteeringTargetSettingsData
  {
    /// <summary>
    /// Starts as UniqueId.NeedsRegistration and is not copied into either blob.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The id of the curve. It is required to be able to update the data at runtime in the editor.")]
    private UniqueId _targetDistanceCoefFromCurvatureRadiusCurveId = UniqueId.NeedsRegistration;

    /// <summary>
    /// Has no initializer, so an instance built in code holds null unless deserialization sets it.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The curves that gives a coefficient (used with the distance interval) from the curvature radius.")]
    private AnimationCurve _targetDistanceCoefFromCurvatureRadiusCurve;
  
    [DtdSerializeField]
    [Tooltip("The distance interval (in meters) of the steering target from the AI.")]
    private Vector2 _targetDistanceInterval = new Vector2(8, 15);
  
    [DtdSerializeField]
    [Tooltip("The velocity range (in m/s) used to compute the steering distance part linked to the velocity.")]
    private Vector2 _targetDistanceVelocityRange = new Vector2(10.0f, 100.0f);
    
    /// <summary>
    /// The velocity part receives the remaining share, 1 minus this ratio, so a value of 1.0 would
    /// leave velocity with no share.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The ratio of the steering target linked to the computation of a distance from a curvature radius. For instance, if set to 0.8, 80% of the final distance lerp is computed from the curvature radius and 20% from the velocity.")]
    private float _curvatureRadiusLerpRatio = 0.8f;
  
    public AnimationCurve TargetDistanceCoefFromCurvatureRadiusCurve => _targetDistanceCoefFromCurvatureRadiusCurve;
    public UniqueId TargetDistanceCoefFromCurvatureRadiusCurveId => _targetDistanceCoefFromCurvatureRadiusCurveId;
    public Vector2 TargetDistanceInterval => _targetDistanceInterval;
    public Vector2 TargetDistanceVelocityRange => _targetDistanceVelocityRange;
    public float CurvatureRadiusLerpRatio => _curvatureRadiusLerpRatio;
  }
}
