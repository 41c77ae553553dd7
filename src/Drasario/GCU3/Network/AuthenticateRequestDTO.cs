using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// Data Transfer Object which contains the properties sent to the Login API
    /// </summary>
    [Serializable]
    public class AuthenticateRequestDTO
    {
        /// <summary>
        /// Both are sent as given.
        /// </summary>
        public string email;
        public string password;
    }
}
