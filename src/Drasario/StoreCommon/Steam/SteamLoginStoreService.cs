using System;
using System.Threading.Tasks;
using Drasario.Common;
using Steamworks;

namespace Drasario.StoreCommon.Steam
{
    /// <summary>
    /// Login service of the Steam store. Steam signs the user in through its own client, so the
    /// game only reads who is signed in; without a running Steam nobody is.
    /// </summary>
    public sealed class SteamLoginStoreService : ILoginStoreService<ISteamLoginSettings>
    {
        public override bool IsLoggedIn => SteamSystem.Initialized && SteamUser.BLoggedOn();

        public override string Nickname => IsLoggedIn ? SteamFriends.GetPersonaName() : string.Empty;

        public override Task Initialize(IStoreLoginSettings settings)
        {
            if (!(settings is ISteamLoginSettings))
                throw new StoreNotInitializedException("The settings are not an ISteamLoginSettings");

            if (!SteamSystem.Initialized)
                IDrasarioLogger.LogWarning<StoreTag.LoginTag>(GetType().Name, "The Steam API isn't initialized: no user is signed in.");

            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing to ask: reports whether the Steam client has a user signed in.
        /// </summary>
        public override Task<bool> SignIn()
        {
            bool isLoggedIn = IsLoggedIn;
            if (!isLoggedIn)
                IDrasarioLogger.LogWarning<StoreTag.LoginTag>(GetType().Name, "Sign-in failed: no user is signed in to Steam.");
            return Task.FromResult(isLoggedIn);
        }

        /// <summary>
        /// Requests a session ticket for the web API of this identity; fails at once when nobody
        /// is signed in. The caller releases the ticket.
        /// </summary>
        public async Task<GetAuthTicketResult> GetAuthTicket(string identity)
        {
            if (!IsLoggedIn)
                return default;

            HAuthTicket ticketHandle = HAuthTicket.Invalid;
            TaskCompletionSource<GetTicketForWebApiResponse_t> responseSource = new TaskCompletionSource<GetTicketForWebApiResponse_t>();

            using (Callback<GetTicketForWebApiResponse_t>.Create(response =>
            {
                if (response.m_hAuthTicket == ticketHandle)
                    responseSource.TrySetResult(response);
            }))
            {
                ticketHandle = SteamUser.GetAuthTicketForWebApi(identity);
                if (ticketHandle == HAuthTicket.Invalid)
                    return default;

                GetTicketForWebApiResponse_t ticketResponse = await responseSource.Task;
                if (ticketResponse.m_eResult != EResult.k_EResultOK)
                {
                    SteamUser.CancelAuthTicket(ticketHandle);
                    return default;
                }

                byte[] ticket = new byte[ticketResponse.m_cubTicket];
                Array.Copy(ticketResponse.m_rgubTicket, ticket, ticketResponse.m_cubTicket);
                return new GetAuthTicketResult(ticketHandle, ticket);
            }
        }

        public override void Dispose()
        {
        }
    }
}
