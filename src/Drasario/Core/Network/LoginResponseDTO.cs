/*
 * Holds the session token and the server time in milliseconds returned by login.
 */
namespace Drasario.Core.Network
{
    public class LoginResponseDTO : RuntimeJsonDTO
    {
        public string authenticationToken { get; set; }
        public long serverTimeMs { get; set; }
    }
}
