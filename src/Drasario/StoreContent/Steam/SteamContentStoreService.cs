using Drasario.Common;
using Steamworks;

using System.Threading.Tasks;

namespace Drasario.StoreContent.Steam
{
    /// <summary>
    /// Proxy content store that uses the steam api to retrieve dlc states. Extends <see cref="IContentStoreService"/> for Steam.
    /// </summary>
    public sealed class SteamContentStoreService : IContentStoreService
    {
        /// <summary>
        /// Initialize Steam Content Store 
        /// </summary>
        /// <returns> Empty Async Task </returns>
        public override Task Initialize()
        {
            return Task.CompletedTask;
        }

        public override Task<bool> HasDLC(DrasarioGUID storeGuid)
        {
            // An unknown GUID throws rather than returning false, so callers can tell a missing
            // entry apart from an unowned pack.
            if (!Parameters.TryGetDLCOrConsumable(storeGuid, out var dlc)) throw new DLCNotFoundException(storeGuid);

            // Steam reports the pack through its Steam DLC id, not the store GUID, so the id
            // stored in the parameters must match the Steam app id.
            return Task.FromResult(SteamApps.BIsDlcInstalled(new AppId_t(dlc.SteamDLCId)));
        }

        /// <summary>
        /// No consumables are sold through Steam, so this always refuses.
        /// </summary>
        public override bool CanUseConsumable() => false;
    }
}
