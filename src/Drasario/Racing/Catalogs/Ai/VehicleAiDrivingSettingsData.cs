/*
 * Holds the driving tuning: a slow-speed threshold, counter-steering and slip-angle ratios, a
 * lateral deviation change speed, and default values for braking-zone, curve and default driving
 * data. All of these are copied into the driving blob.
 */
using System;
using Drasario.Ai.DOTS;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Racing.Catalogs.Ai
{
  [Serializable]
  public class VehicleAiDrivingSettingsData
  {
    [DtdSerializeField]
    [Tooltip("The velocity (in m/s) for which the AI in considered to move slowly.")]
    private float _maxSlowVelocity = 10.0f;

    [DtdSerializeField]
    [Tooltip("The ratio applied to the control coefficient to decrease the counter steering according to the control ratio. The more the control ratio is high, the more the counter steering is decreased.")]
    private float _counterSteeringControlRatio = 0.8f;

    [DtdSerializeField]
    [Tooltip("A steering offset computed from the current slip angle can be computed to counter the slip angle.\tIf set to 0, this steering offset is not applied.")]
    private float _steeringSlipAngleOffsetRatio = 00.0f;

    [DtdSerializeField]
    [Tooltip("The max speed(m/s) at which the path lateral deviation can change.")]
    private float _maxPathLateralDeviationChangeSpeed = 12.0f;

    /// <summary>
    /// The nine positional floats follow the BrakingZoneDrivingData constructor's parameter order;
    /// reordering them changes which setting each value feeds.
    /// </summary>
    [DtdSerializeField]
    private BrakingZoneDrivingData _brakingZoneDrivingData = new BrakingZoneDrivingData(
      0.1f, 0.15f, 0.2f,
      0.2f, 0.4f, 0.7f,
      0.8f, 0.8f, 1.0f
    );
    
    /// <summary>
    /// Eleven positional floats, read in the CurveDrivingData constructor's parameter order.
    /// </summary>
    [DtdSerializeField]
    private CurveDrivingData _curveDrivingData = new CurveDrivingData(
      0.5f, 0.2f, -0.2f,
      0.05f, 0.05f, 0.9f,
      0.9f, 0.6f, 1.0f,
      1.0f, 1.0f
    );

    /// <summary>
    /// Seven positional floats, read in the DefaultDrivingData constructor's parameter order.
    /// </summary>
    [DtdSerializeField]
    private DefaultDrivingData _defaultDrivingData = new DefaultDrivingData(
      1.0f, 1.0f, 0.5f, 0.5f, 1.0f, 1.0f, 1.0f
    );

    public float MaxSlowVelocity => _maxSlowVelocity;
    public float CounterSteeringControlRatio => _counterSteeringControlRatio;
    public float SteeringSlipAngleOffsetRatio => _steeringSlipAngleOffsetRatio;
    public float MaxPathLateralDeviationChangeSpeed => _maxPathLateralDeviationChangeSpeed;
    public BrakingZoneDrivingData BrakingZoneDrivingData => _brakingZoneDrivingData;
    public CurveDrivingData CurveDrivingData => _curveDrivingData;
    public DefaultDrivingData DefaultDrivingData => _defaultDrivingData;
  }
}
