/*
 * Logs in with the login held by the network manager and, on success, stores the returned token
 * and anchors the game clock again.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Network
{
    public class RestLoginService : AbstractNetworkService<RestLoginService>
    {
        public virtual async Task<bool> Login()
        {
            // Offline mode reports success without sending a request or setting a token.
            if (INetworkManager.Instance.OfflineMode)
                return true;
            string savedLogin;
            // A null login, whether storage is empty or the stored value was rejected, fails
            // before any request is sent.
            if ((savedLogin = INetworkManager.Instance.DrasarioLogin) == null)
            {
                Logger.LogError(GetType().Name, "Can't Login: no login saved in player prefs");
                return false;
            }
            Logger.Log(GetType().Name, "Login with saved login");
            var result = await PerformLogin(savedLogin);
            if (!result.IsSuccess)
            {
                // A failed request returns false and leaves the token and the clock unchanged.
                return false;
            }
            InitializeAuthentication(result.Response.authenticationToken, result.Response.serverTimeMs);
            return true;
        }

        /// <summary>
        /// The server time from login re-anchors DrasarioTime, so game time follows the server's clock
        /// from then on.
        /// </summary>
        public void InitializeAuthentication(string authToken, long serverTimeMs)
        {
            INetworkManager.Instance.SignIn(authToken);
            DrasarioTime.Instance._InitializeReference(serverTimeMs);
        }

        private async Task<RequestResult<LoginResponseDTO>> PerformLogin(string login)
        {
            return await new JsonLoginRequest(login).Perform();
        }
    }
}
