/*
 * Configures a single-channel telemetry sensor: the model asset that supplies the simulation and
 * the channel that the sensor reports.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
  public sealed class EngineTelemetrySensorAsset : ScriptableSensorAsset
  {
    [SerializeField]
    private EngineTelemetryModelSensorAsset _modelAsset;

    [SerializeField]
    private EngineTelemetryModelSensor.Channel _channel;

    public EngineTelemetryModelSensorAsset ModelAsset
    {
      get { return _modelAsset; }
    }

    public EngineTelemetryModelSensor.Channel Channel
    {
      get { return _channel; }
    }
  }
}
