/*
 * PID controller settings: coefficients, error-history settings, integral and derivative settings,
 * and error and output ranges as float2 pairs.
 */
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    public struct PidSettingsBlob
    {
        public PidCoefficients coefficients;
        public PidErrorHistorySettings errorHistorySettings;
        public PidIntegralErrorSettings integralErrorSettings;
        public PidDerivativeErrorSettings derivativeErrorSettings;

        public float2 errorRange;
        public float2 outputRange;
    }
}
