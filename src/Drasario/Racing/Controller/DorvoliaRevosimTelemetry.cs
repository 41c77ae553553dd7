using Unity.Mathematics;

namespace Drasario.Racing.Controller
{
    /// <summary>
    /// Builds the rev-light bit mask sent to the Dorvolia Revosim wheel: one bit per light, lit from the first.
    /// </summary>
    public static class DorvoliaRevosimTelemetry
    {
        public const int LedCount = 10;

        /// <summary>Every light on, shown at the limiter or past the red line.</summary>
        public static int ComputeLedLimited() => (1 << LedCount) - 1;

        /// <summary>Lights as many as the ratio (0..1 of the shown RPM range) asks, rounded to the nearest light.</summary>
        public static int ComputeLedStatus(float ratio)
        {
            int lit = (int)math.round(math.clamp(ratio, 0f, 1f) * LedCount);
            return (1 << lit) - 1;
        }
    }
}
