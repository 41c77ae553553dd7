/*
 * Reports the vehicle's engine state as a number read from the native engine of the vehicle
 * dynamics, and a fixed default when the actor has no dynamics.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Unity.Entities;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;
namespace Drasario.GCU3.Sensors
{
  [RegisterForAsset(typeof(EngineStateSensorAsset), typeof(EngineStateSensor))]
  public sealed class EngineStateSensor : IVehicleDynamicsSensor<EngineStateSensorAsset>
  {
    private const float DEFAULT_VALUE = 4f;

    private World _dynamicsWorld;

    public override void Setup(ISensorAsset sensorAsset, IActor actor)
    {
      base.Setup(sensorAsset, actor);

      // Setup caches the main DOTS world from the scene-wide DOTS manager singleton after the base
      // setup has run.
      _dynamicsWorld = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
    }

    public override float RetrieveValue()
    {
      // Without dynamics the sensor reports DEFAULT_VALUE instead of an engine state.
      if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
        return DEFAULT_VALUE;

      // The reported number is the engine state enum's value.
      return (int)VehicleDynamics.Dynamics.NativeEngine.State;
    }
  }
}
