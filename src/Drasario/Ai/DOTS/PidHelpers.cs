/*
 * Stateless math for a PID controller. Callers build the integral and derivative terms from the
 * current error, the frame delta and either a running value or a history of past errors. They then
 * combine those terms with the three gains in ComputePidOutput.
 */
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace Drasario.Ai.DOTS
{
    public static class PidHelpers
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePidOutput(float currentError, float integralError, float derivativeError, PidCoefficients pidCoefficients)
        {
            // Weighted sum of the three terms; for example kp=2, ki=0.5, kd=0.1 with errors 1, 4
            // and -10 gives 2+2-1=3.
            return currentError * pidCoefficients.kp
                   + integralError * pidCoefficients.ki
                   + derivativeError * pidCoefficients.kd;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePidIntegralError(float currentError, float deltaTime, float currentIntegralError, PidIntegralErrorSettings pidIntegralErrorSettings)
        {
            // Accumulates error times delta time, then clamps to the configured bounds; for
            // example integral 0.9, error 2, dt 0.1 and max 1 gives 1.1, which is clamped to 1.
            return clamp(currentIntegralError + currentError * deltaTime, pidIntegralErrorSettings.minIntegralError,
                pidIntegralErrorSettings.maxIntegralError);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePidIntegralErrorAsMovingAverage(float currentError, float currentIntegralError,
            PidIntegralErrorSettings pidIntegralErrorSettings)
        {
            // Exponential moving average that ignores delta time; with T=0.2, integral 5 and error
            // 10 it gives 5*0.8+0.2*10=6 before clamping, and T=0 leaves the integral unchanged.
            return clamp(
                currentIntegralError * (1.0f - pidIntegralErrorSettings.integralTimeConstant) +
                pidIntegralErrorSettings.integralTimeConstant * currentError,
                pidIntegralErrorSettings.minIntegralError, pidIntegralErrorSettings.maxIntegralError);
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePidIntegralErrorAsMovingAverage(float currentError, float deltaTime, NativeArray<SteeringPidErrorHistoryElement> pidHistory,
            PidIntegralErrorSettings pidIntegralErrorSettings)
        {
            // Rebuilds the integral from scratch each call, weighting every stored error by the
            // current deltaTime; an empty history leaves only the current error's term.
            float integralError = 0.0f;
            
            for (int i = 0; i < pidHistory.Length; ++i)
            {
                integralError += pidHistory[i].value * deltaTime;
            }
            
            integralError += currentError * deltaTime;
            integralError = clamp(integralError, pidIntegralErrorSettings.minIntegralError, pidIntegralErrorSettings.maxIntegralError);
            return integralError;  
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputePidDerivativeErrorUsingHistory(float currentError, float deltaTime,
            NativeArray<SteeringPidErrorHistoryElement> pidHistory,
            PidDerivativeErrorSettings derivativeErrorSettings)
        {
            int offset = derivativeErrorSettings.derivativeErrorValueOffset;
            int historySize = pidHistory.Length;
            
            // Returns 0 when the history holds fewer than offset+1 entries, for example offset 2
            // with only 2 entries.
            if (offset > historySize-1)
            {
                return 0.0f;
            }
            
            // Counts back from the newest (last) entry and spreads the difference over 1+offset
            // frames; offset 1, current error 3, that entry 1 and dt 0.1 give (3-1)/0.2=10.
            int index = (historySize - 1) - offset;
            return (currentError - pidHistory[index].value) / (deltaTime * (1+offset));
        }
    }
}
