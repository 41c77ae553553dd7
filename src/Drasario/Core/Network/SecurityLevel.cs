using System;

namespace Drasario.Core.Network
{
    /// <summary>
    /// Flags combine bitwise; All sets both bits, giving 3, and None is 0.
    /// </summary>
    [Flags]
    public enum SecurityLevel
    {
        Authentified = 1,
        Integrity = 1 << 1,
        /// <summary>The answer carries a signature that is checked.</summary>
        ResponseSignature = 1 << 2,
        All = Integrity | Authentified,
        None = 0
    }
}
