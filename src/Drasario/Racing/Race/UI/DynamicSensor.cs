/*
 * Dynamic values a race UI can show, from velocity and RPM to gear ratio and max RPM; Velocity is
 * the default.
 */
namespace Drasario.Racing.Race.UI
{
    public enum DynamicSensor
    {
        Velocity,
        RPM,
        FilteredRPM,
        HandBrake,
        CurrentRPMOverAutoShiftUpRPM,
        GearRatio,
        RedLineRpm,
        MaxRpm,
        VelocityInCurrentSystem
    }
}
