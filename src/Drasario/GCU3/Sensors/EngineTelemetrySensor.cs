/*
 * Exposes one channel of an EngineTelemetryModelSensor as a sensor. Setup asks the actor's sensors
 * module for the sensor built from the referenced model asset, and each read forwards to that
 * model's GetValue for the configured channel.
 */
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;

namespace Drasario.GCU3.Sensors
{
  [RegisterForAsset(typeof(EngineTelemetrySensorAsset), typeof(EngineTelemetrySensor))]
  public sealed class EngineTelemetrySensor : ISensor
  {
    private EngineTelemetryModelSensor _model;
    private EngineTelemetryModelSensor.Channel _channel;

    public void Dispose()
    {
      _model = null;
    }

    public void Setup(ISensorAsset sensorAsset, Drasario.Game.Actor.IActor actor)
    {
      EngineTelemetrySensorAsset asset = (EngineTelemetrySensorAsset)sensorAsset;

      _channel = asset.Channel;

      actor.TryGetFirstModule(out SensorsActorModule sensorsModule);
      // The returned sensor must be an EngineTelemetryModelSensor or the cast throws.
      _model = (EngineTelemetryModelSensor)sensorsModule.RetrieveSensor(asset.ModelAsset);
    }

    public float RetrieveValue()
    {
      return _model.GetValue(_channel);
    }
  }
}
