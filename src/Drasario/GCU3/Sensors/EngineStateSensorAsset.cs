/*
 * Empty sensor asset that the engine state sensor is registered against.
 */
using UnityEngine;

namespace Drasario.GCU3.Sensors
{
  public sealed class EngineStateSensorAsset : ScriptableSensorAsset
  {
  }
}
