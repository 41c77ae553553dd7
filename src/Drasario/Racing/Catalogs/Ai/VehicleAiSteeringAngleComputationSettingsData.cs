/*
 * Holds the thresholds and ratios for computing a steering angle. They set when a curve counts as
 * a straight line, how much a pseudo straight line's angle is reduced, and when a small angle
 * snaps to zero. They also set how a PID output, if enabled, becomes an angle. All of them are
 * copied into the steering angle computation blob.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiSteeringAngleComputationSettingsData
  {
    [DtdSerializeField]
    [Tooltip("The maximum abs steering angle for a curve to be considered as a straight line.")]
    private float _maxAngleForStraightLine = 0.03f;

    [DtdSerializeField]
    [Tooltip("The maximum abs steering sign coef for a curve to be considered as a straight line.")]
    private float _maxSignCoefForStraightLine = 0.02f;

    /// <summary>
    /// A Vector2 range, 0.2 to 1.0 by default.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("The range of the reduction ratio of the angle if the curve is identified as a pseudo straight line.")]
    private Vector2 _pseudoStraightLineAngleReductionRatioRange = new Vector2(0.2f, 1.0f);
    
    /// <summary>
    /// The default 0.001 is thirty times smaller than MaxAngleForStraightLine's 0.03.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("If the abs steering angle is inferior to this value, the steering angle should be set to 0.")]
    private float _straightLineSteeringAngleThreshold = 0.001f;

    [DtdSerializeField]
    [Tooltip("If the PID output is smaller than this value, it will not influence the steering angle.")]
    private float _minAbsPidOutputToUse = 0.01f;

    [DtdSerializeField]
    [Tooltip("The ratio used to compute an angle (rad) from the PID output.")]
    private float _steeringPidOutputToAngleRatio = 0.01f;

    /// <summary>
    /// When this is false, MinAbsPidOutputToUse and SteeringPidOutputToAngleRatio still reach the
    /// blob.
    /// </summary>
    [DtdSerializeField]
    [Tooltip("True if the pid should be used to compute the steering.")]
    private bool _useSteeringPid = true;

    public float MaxAngleForStraightLine => _maxAngleForStraightLine;
    public float MaxSignCoefForStraightLine => _maxSignCoefForStraightLine;
    public Vector2 PseudoStraightLineAngleReductionRatioRange => _pseudoStraightLineAngleReductionRatioRange;
    public float StraightLineSteeringAngleThreshold => _straightLineSteeringAngleThreshold;
    public float MinAbsPidOutputToUse => _minAbsPidOutputToUse;
    public float SteeringPidOutputToAngleRatio => _steeringPidOutputToAngleRatio;
    public bool UseSteeringPid => _useSteeringPid;
  }
}
