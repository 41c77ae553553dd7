/*
 * Adds a Steam app id to the general store login settings.
 */
using UnityEngine;

namespace Drasario.StoreCommon.Steam
{
    public interface ISteamLoginSettings : IStoreLoginSettings
    {
        uint SteamAppId { get; }
    }
}
