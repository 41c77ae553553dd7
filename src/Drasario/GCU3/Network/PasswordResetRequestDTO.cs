/*
 * Serialisable body carrying the e-mail address for a password reset.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class PasswordResetRequestDTO
    {
        public string email;
    }
}
