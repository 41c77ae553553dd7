using Steamworks;

namespace Drasario.StoreCommon.Steam
{
    /// <summary>
    /// A Steam session ticket for a web API, held until Release cancels it. The default value is a
    /// failed request.
    /// </summary>
    public struct GetAuthTicketResult
    {
        HAuthTicket _ticketHandle;
        byte[] _authTicket;

        public GetAuthTicketResult(HAuthTicket ticketHandle, byte[] authTicket)
        {
            _ticketHandle = ticketHandle;
            _authTicket = authTicket;
        }

        public bool IsSuccess => _authTicket != null;

        public byte[] AuthTicket => _authTicket;

        /// <summary>
        /// Cancels the ticket on Steam; a failed or already released ticket is left alone.
        /// </summary>
        public void Release()
        {
            if (_authTicket == null)
                return;

            if (SteamSystem.Initialized)
                SteamUser.CancelAuthTicket(_ticketHandle);

            _authTicket = null;
            _ticketHandle = HAuthTicket.Invalid;
        }
    }
}
