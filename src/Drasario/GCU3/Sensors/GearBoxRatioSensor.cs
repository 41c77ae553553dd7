/*
 * Reports the gearbox's current ratio id minus one, and −1 when there are no dynamics.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Unity.Entities;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;
namespace Drasario.GCU3.Sensors
{
  [RegisterForAsset(typeof(GearBoxRatioSensorAsset), typeof(GearBoxRatioSensor))]
  public sealed class GearBoxRatioSensor : IVehicleDynamicsSensor<GearBoxRatioSensorAsset>
  {
    public override float RetrieveValue()
    {
      if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
        return -1f;

      // Ratio id 0 reads as −1, the same value as having no dynamics.
      return (int)VehicleDynamics.Dynamics.NativeGearBox.RatioId - 1f;
    }
  }
}
