/*
 * Serializable payload that holds a single password string.
 */
using System;

namespace Drasario.GCU3.Network
{
    [Serializable]
    public class ValidatePasswordRequirementsRequestDTO
    {
        public string password;
    }
}
