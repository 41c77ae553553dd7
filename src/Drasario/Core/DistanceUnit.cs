/*
 * Distance units, metric first, then imperial; default value is Meter.
 */
namespace Drasario.Core
{
    public enum DistanceUnit
    {
        Meter,
        Kilometer,
        Inch,
        Foot,
        Yard,
        Mile
    }
}
