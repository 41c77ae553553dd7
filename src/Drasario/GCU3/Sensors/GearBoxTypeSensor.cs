/*
 * Reports 1 for a manual gearbox and 0 for an automatic one.
 */
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Unity.Entities;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;
namespace Drasario.GCU3.Sensors
{
  [RegisterForAsset(typeof(GearBoxTypeSensorAsset), typeof(GearBoxTypeSensor))]
  public sealed class GearBoxTypeSensor : IVehicleDynamicsSensor<GearBoxTypeSensorAsset>
  {
    public override float RetrieveValue()
    {
      // Without dynamics the sensor also reports 0, so that case reads like an automatic gearbox.
      if (VehicleDynamics == null || !VehicleDynamics.HasDynamics)
        return 0f;

      if (VehicleDynamics.Dynamics.NativeGearBox.IsAutomatic)
        return 0f;

      return 1f;
    }
  }
}
