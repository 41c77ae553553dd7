using System.Threading.Tasks;

namespace Drasario.StoreCommon.Steam
{
    /// <summary>
    /// The Steam store: starts the Steam API before the store services are set up and stops it
    /// with the store. A Steam that isn't running leaves the store up with nobody signed in.
    /// </summary>
    public sealed class SteamStore : IStore
    {
        public bool IsInitialized { get; private set; }

        public Task Initialize()
        {
            SteamSystem.Initialize();
            IsInitialized = true;
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            SteamSystem.Shutdown();
            IsInitialized = false;
        }
    }
}
