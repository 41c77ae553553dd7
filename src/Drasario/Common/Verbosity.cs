/*
 * Combinable bit-flag log levels: None is zero and each level owns one bit, so Everything equals
 * 1|2|4|8 = 15.
 */
using System;

namespace Drasario.Common
{
    [Flags]
    [Serializable]
    public enum Verbosity
    {
        None = 0,
        LogError = 1 << 0,
        LogWarning = 1 << 1,
        Log = 1 << 2,
        LogDebug = 1 << 3,
        /// <summary>
        /// Every level at once.
        /// </summary>
        Everything = LogError | LogWarning | Log | LogDebug,
    }
}
