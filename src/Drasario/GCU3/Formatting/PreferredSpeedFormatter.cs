/*
 * Formats a speed for display. It scales the float from metres per second into a display unit,
 * then passes the scaled number to the base float formatter, which writes the text.
 */
using System;
using Drasario.Core;

namespace Drasario.GCU3.Formatting
{
    [Serializable]
    public sealed class PreferredSpeedFormatter : DefaultFloatFormatter
    {
        /// <summary>
        /// Because value is passed by value, the scaling through ref changes only this method's
        /// copy. The caller's float stays in metres per second.
        /// </summary>
        public override void FormatValue(float value, ref string formattedString)
        {
            // The unit is fixed to km/h here. The value is expected in metres per second.
            var speedUnitType = SpeedUnit.KMH;
            ConvertToPreferredUnit(ref value, speedUnitType);
            base.FormatValue(value, ref formattedString);
        }

        private void ConvertToPreferredUnit(ref float value, SpeedUnit speedUnitType)
        {
            // Metres per second is the reference unit, so the value is left unscaled.
            if(speedUnitType == SpeedUnit.MS)
            {
                return;
            }
            
            switch (speedUnitType)
            {
                case SpeedUnit.MS:
                    throw new Exception($"The reference unit for {nameof(Speed)} seem to have changed, you need to update this formatter!");
                case SpeedUnit.KMH:
                    // 1 m/s is 3.6 km/h, so 10 m/s shows as 36.
                    value *= 3.6f;
                    break;
                case SpeedUnit.MPH:
                    // 1 m/s is about 2.237 mph.
                    value *= 2.2369363f;
                    break;
                // Any other SpeedUnit value throws NotImplementedException instead of being shown
                // unscaled.
                default:
                    throw new NotImplementedException($"{speedUnitType} isn't an handled {nameof(Speed)} unit.");
            }
        }
    }
}
