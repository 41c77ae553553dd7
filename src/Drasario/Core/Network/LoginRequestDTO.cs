/*
 * Carries the login and the running client's version info, taken when the DTO is built, as the
 * login request body.
 */
using Drasario.Core.Inputs;

namespace Drasario.Core.Network
{
    public class LoginRequestDTO : RuntimeJsonDTO
    {
        public string login { get; }
        public VersionInfo clientVersionInfo { get;  }

        public LoginRequestDTO()
        { }
        
        public LoginRequestDTO(string login)
        {
            this.login = login;
            this.clientVersionInfo = VersionInfo.ApplicationVersion();
        }
    }
}
