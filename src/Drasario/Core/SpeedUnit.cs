/*
 * Speed unit choices; the default value is KMH, the first member.
 */
namespace Drasario.Core
{
    public enum SpeedUnit
    {
        KMH,
        MPH,
        MS,
    }
}
