/*
 * A single check that reports whether a vehicle preset is unlocked.
 */
namespace Drasario.GCU3.Vehicle.Configuration
{
    public interface IVehiclePresetUnlockCondition
    {
        bool IsUnlocked();
    }
}
