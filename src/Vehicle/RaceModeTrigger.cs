/*
 * Race mode trigger points: warm-up, countdown and race start; WarmUp is the default.
 */
namespace Vehicle
{
    public enum RaceModeTrigger
    {
        WarmUp,
        Countdown,
        RaceStart,
    }
}
