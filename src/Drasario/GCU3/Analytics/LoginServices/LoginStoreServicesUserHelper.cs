using UnityEngine;
using Drasario.StoreCommon;
using Drasario.StoreCommon.Steam;
namespace Drasario.GCU3.Analytics.LoginServices
{
	/// <summary>
	/// Helper class to track users of Login Store Service
	/// </summary>
    public static class LoginStoreServicesUserHelper
    {
        const string STEAM_PLATFORM_AUTH = "STEAM";

        /// <returns>AuthSystem and AccountId mapping for Steam players based on the agreement with the LSS.</returns>
        public static void GetAuthSystemInfoAndUserId(out string authSystem, out string userId)
        {
            // For other platforms. Otherwise if it's steam the Steam ID is used.
            userId = SystemInfo.deviceUniqueIdentifier;
            // Always reports Steam as the auth system, even when userId falls back to the device
            // identifier.
            authSystem = STEAM_PLATFORM_AUTH;
            
            // userId needs to be represented as string as all analytic events will require a string.
            if (TrueSingleton<StoreSingleton>.Instance.TryGetService<SteamLoginStoreService>(out _))
            {
                // Replaces the device identifier only when a SteamLoginStoreService is registered;
                // the discarded out value means the service itself is never used here. The ID is
                // converted to a string because analytics events take string identifiers.
                userId = Steamworks.SteamUser.GetSteamID().ToString();
            }
        }
    }
}
