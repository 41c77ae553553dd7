using System;

namespace Drasario.GCU3.Network
{
    /// <summary>
    /// DTO used to ping the API in the callback of the user signup
    /// </summary>
    [Serializable]
    public class CreateUserResponseDTO : DorvoliaBaseResponseDTO
    {
        /// <summary>
        /// The payload field is exposed as the token.
        /// </summary>
        public string Token => data;
    }
}
