/*
 * Turns the vehicle's direction vector into a heading in degrees, ignoring its vertical component.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Game.Actor;
using UnityEngine;
using Drasario.GCU3.Sensors.Attributes;
namespace Drasario.GCU3.Sensors
{
  [RegisterForAsset(typeof(HeadingSensorAsset), typeof(HeadingSensor))]
  public sealed class HeadingSensor : IVehicleDynamicsSensor<HeadingSensorAsset>
  {
    public override float RetrieveValue()
    {
      if (VehicleDynamics == null || VehicleDynamics.HasDynamics == false)
        return 0f;

      Vector3 directionVector = VehicleDynamics.Dynamics.Direction;
      // Atan2(x, z) measures from +z toward +x, so +z gives 0 and +x gives 90. The wrap below
      // turns −x from −90 into 270.
      float heading = Mathf.Atan2(directionVector.x, directionVector.z) * (180 / Mathf.PI);
      if (heading < 0)
        heading += 360;

      return heading;
    }
  }
}
