/*
 * Empty sensor asset that the heading sensor is registered against.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
  public sealed class HeadingSensorAsset : ScriptableSensorAsset
  {
  }
}
