/*
 * Builds the account-service login request from Steam. It fetches an auth ticket through the
 * store's Steam login service, then fills a Steam login DTO with the user's Steam id, the app id
 * and the ticket as hex text. The ticket result is kept so Dispose can release it. A missing
 * service or a failed ticket returns null, which the auto-login state treats as a failed login.
 */
namespace Drasario.GCU3.MyDorvolia
{
    using Drasario.Common;
    using Drasario.GCU3.Network;
    using Drasario.StoreCommon;
    using Drasario.StoreCommon.Steam;
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using UnityEngine;

    internal class SteamLinkPlatform : ILinkPlatform, IDisposable
    {
        const string STEAM_APP_ID = "YOUR_STEAM_APP_ID";

        GetAuthTicketResult _getAuthTicketResult;

        public async Task<ILoginRequest> GetLinkingRequestDTO()
        {
            bool isSteamStoreServiceAvailable = TrueSingleton<StoreSingleton>.Instance.TryGetService(out SteamLoginStoreService steamLoginStoreService);
            if (!isSteamStoreServiceAvailable)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, "Couldn't find a SteamLoginStoreService.");
                return null;
            }

            // The identity string passed for the ticket is the app id joined with the "MyDorvolia"
            // tag name.
            _getAuthTicketResult = await steamLoginStoreService.GetAuthTicket(STEAM_APP_ID + nameof(GCU3Tags.MyDorvolia));
            if (!_getAuthTicketResult.IsSuccess)
            {
                IDrasarioLogger.LogError<GCU3Tags.MyDorvolia>(GetType().Name, "Failed to request for a Steam Auth Ticket.");
                return null;
            }

            return new SteamLoginRequestDTO()
            {
                external_id = Steamworks.SteamUser.GetSteamID().ToString(),
                game_id = STEAM_APP_ID,
                ticket = SessionTicketToString(_getAuthTicketResult.AuthTicket),
                identified = true
            };
        }

        public void Dispose()
        {
            _getAuthTicketResult.Release();
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte with no separators. For example, bytes 0x0A and
        /// 0xFF become "0AFF", so the string is twice as long as the byte count.
        /// </summary>
        static string SessionTicketToString(byte[] sessionTicket)
        {
            return string.Join("", sessionTicket.Select(by => by.ToString("X2")));
        }
    }
}
