/*
 * Serialisable body carrying one e-mail address for a format check.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class ValidateEmailFormatRequestDTO
    {
        public string email;
    }
}
