/*
 * Empty sensor asset that the gear ratio sensor is registered against.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
  public sealed class GearBoxRatioSensorAsset : ScriptableSensorAsset
  {
  }
}
