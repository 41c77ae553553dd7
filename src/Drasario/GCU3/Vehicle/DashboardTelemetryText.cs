using TMPro;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    /// <summary>
    /// Prints telemetry values in dashboard notation, a smaller unit after the number, characters spaced out.
    /// </summary>
    public static class DashboardTelemetryText
    {
        /// <summary>
        /// One kgf/cm² is about 735.56 mmHg, so -0.1 kgf/cm² of vacuum prints as about -74 mmHg.
        /// </summary>
        private const float MILLIMETERS_OF_MERCURY_PER_KGF_CM2 = 735.56f;
        private const float VACUUM_DISPLAY_THRESHOLD = -0.5f;
        /// <summary>
        /// Adding -1000000 keeps every vacuum key far below any boost key, so the two ranges never
        /// collide.
        /// </summary>
        private const float VACUUM_KEY_OFFSET = -1000000f;
        private const string BOOST_FORMAT = "<cspace=0.08em>{0:2}</cspace><size=62%>kg/cm<sup>2</sup>";
        private const string VACUUM_FORMAT = "<cspace=0.08em>{0:0}</cspace><size=62%>mmHg";
        private const string PERCENT_FORMAT = "<cspace=0.08em>{0:0}</cspace><size=76%>%";
        private const string PERCENT_ONE_DECIMAL_FORMAT = "<cspace=0.08em>{0:1}</cspace><size=76%>%";
        private const string TEMPERATURE_FORMAT = "<cspace=0.08em>{0:0}</cspace><size=85%>°C";
        private const string NO_READING_TEMPERATURE = "<cspace=0.08em>---</cspace><size=85%>°C";
        private const string NO_READING = "<cspace=0.08em>---</cspace>";
        private const string NUMBER_FORMAT = "{0:0}";

        /// <summary>
        /// The formats a telemetry value is printed in: kilograms of boost or millimetres of mercury of vacuum, a percentage (integer or one decimal place), integer degrees Celsius or a plain integer.
        /// </summary>
        public enum Format
        {
            Boost,
            Percent,
            PercentOneDecimal,
            Temperature,
            Number,
        }

        /// <summary>
        /// Writes the value in the given format, or dashes when it is below the no reading threshold.
        /// </summary>
        public static void Write(TMP_Text text, DashboardTelemetryText.Format format, float value, float noReadingBelow)
        {
            if (value < noReadingBelow)
            {
                // The temperature dashes keep their °C unit; every other format prints bare
                // dashes.
                text.SetText(format == DashboardTelemetryText.Format.Temperature ? NO_READING_TEMPERATURE : NO_READING);
                return;
            }

            switch (format)
            {
                case DashboardTelemetryText.Format.Boost:
                    if (IsVacuum(value))
                    {
                        text.SetText(VACUUM_FORMAT, value * MILLIMETERS_OF_MERCURY_PER_KGF_CM2);
                    }
                    else
                    {
                        // Values between vacuum and 0 print as 0 boost, not as a small negative.
                        text.SetText(BOOST_FORMAT, Mathf.Max(value, 0f));
                    }
                    break;

                case DashboardTelemetryText.Format.Percent:
                    text.SetText(PERCENT_FORMAT, value);
                    break;

                case DashboardTelemetryText.Format.PercentOneDecimal:
                    text.SetText(PERCENT_ONE_DECIMAL_FORMAT, value);
                    break;

                case DashboardTelemetryText.Format.Temperature:
                    text.SetText(TEMPERATURE_FORMAT, value);
                    break;

                case DashboardTelemetryText.Format.Number:
                    text.SetText(NUMBER_FORMAT, value);
                    break;
            }
        }

        /// <summary>
        /// The key the output displays under: it changes only when the printed text changes. Vacuum keys are offset so they never match a boost key.
        /// -∞ stands for every no reading.
        /// </summary>
        public static float DisplayKey(DashboardTelemetryText.Format format, float value, float noReadingBelow)
        {
            if (value < noReadingBelow)
            {
                return float.NegativeInfinity;
            }

            switch (format)
            {
                case DashboardTelemetryText.Format.Boost:
                    // Each key rounds the same way its format prints: boost to hundredths, vacuum
                    // and the integer formats to units, one-decimal percent to tenths.
                    return IsVacuum(value) ? VACUUM_KEY_OFFSET + Mathf.Round(value * MILLIMETERS_OF_MERCURY_PER_KGF_CM2) : Mathf.Round(Mathf.Max(value, 0f) * 100f);
                case DashboardTelemetryText.Format.PercentOneDecimal:
                    return Mathf.Round(value * 10f);
                default:
                    return Mathf.Round(value);
            }
        }

        // a value that would print as 0 mmHg is not vacuum
        private static bool IsVacuum(float value)
        {
            // Vacuum needs the mmHg value at or below -0.5, since anything above rounds to 0 and
            // prints as boost instead.
            return value * MILLIMETERS_OF_MERCURY_PER_KGF_CM2 <= VACUUM_DISPLAY_THRESHOLD;
        }
    }
}
