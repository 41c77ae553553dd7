/*
 * Settings-free asset that selects the distance sensor.
 */
namespace Drasario.GCU3.Sensors
{
    public sealed class DistanceSensorAsset : ScriptableSensorAsset
    {
    }
}
