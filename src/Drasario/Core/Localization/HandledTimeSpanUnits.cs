/*
 * Time span units from Days down to Seconds; default is Days.
 */
namespace Drasario.Core.Localization
{
    public enum HandledTimeSpanUnits
    {
        Days,
        Hours,
        Minutes,
        Seconds
    }
}
