/*
 * Serializable tuning values for the PID helpers: the gains, the error-history capacity, the
 * integral clamp bounds with the moving-average factor, and the frame offset for the derivative
 * term.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Gains that ComputePidOutput multiplies into the current, integral and derivative errors
    /// respectively.
    /// </summary>
    [System.Serializable]
    public struct PidCoefficients
    {
        [DtdSerializeField] public float kp;
        [DtdSerializeField] public float ki;
        [DtdSerializeField] public float kd;

        public PidCoefficients(float kp, float ki, float kd)
        {
            this.kp = kp;
            this.ki = ki;
            this.kd = kd;
        }
    }

    [System.Serializable]
    public struct PidErrorHistorySettings
    {
        [Tooltip("The max number of error values that can be contained in the history.")]
        [DtdSerializeField] public int maxValuesCount;
        
        public PidErrorHistorySettings(int maxValuesCount)
        {
            this.maxValuesCount = maxValuesCount;
        }
    }
    
    [System.Serializable]
    public struct PidIntegralErrorSettings
    {
        /// <summary>
        /// Both bounds go straight into clamp in every integral computation, so min is expected not
        /// to exceed max.
        /// </summary>
        [Tooltip("The min value of the integral error.")]
        [DtdSerializeField] public float minIntegralError;
        [Tooltip("The max value of the integral error.")]
        [DtdSerializeField] public float maxIntegralError;
        /// <summary>
        /// Only the single-value moving-average overload reads this, and it treats the value as a
        /// fraction. So 0.1 means 10%, and 1 makes the integral equal the current error before
        /// clamping.
        /// </summary>
        [Tooltip(" Used when the integral error is computed using a pseudo rolling average. " +
                 "With T = integralTimeConstant, on each frame the current integral is reduced by (1–T%) and T% of the " +
                 "currenterror is added back. Use a value of 0 if this mechanism should not be used.")]
        [DtdSerializeField] public float integralTimeConstant;

        public PidIntegralErrorSettings(float minIntegralError, float maxIntegralError, float integralTimeConstant)
        {
            this.minIntegralError = minIntegralError;
            this.maxIntegralError = maxIntegralError;
            this.integralTimeConstant = integralTimeConstant;
        }
    }
    
    [System.Serializable]
    public struct PidDerivativeErrorSettings
    {
        /// <summary>
        /// An offset at or beyond the history length makes the derivative term 0. A larger offset
        /// also widens the time base to (1+offset) frames.
        /// </summary>
        [Tooltip("The offset of frame before the previous one that is used to compute the derivative error. " +
                 "For instance, if it is set to 1, we use the difference between the current error and the second " +
                 "to last error.")]
        [DtdSerializeField] public int derivativeErrorValueOffset;

        public PidDerivativeErrorSettings(int derivativeErrorValueOffset)
        {
            this.derivativeErrorValueOffset = derivativeErrorValueOffset;
        }
    }
}
