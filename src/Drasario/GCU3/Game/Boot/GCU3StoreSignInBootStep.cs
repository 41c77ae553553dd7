/*
 * Signs the player into the store's login service during boot when not already logged in. If the
 * store has no login service, it logs an error and the step ends without signing in.
 */
using Drasario.Common;
using Drasario.Core.Boot;
using Drasario.StoreCommon;
using System.Threading.Tasks;

namespace Drasario.GCU3.Game.Boot
{
    using static GCU3Tags.Leaderboards;

    public sealed class GCU3StoreSignInBootStep : IBootStep
    {
        public GCU3StoreSignInBootStep() : base("GCU3StoreSignInBootStep", false) { }

        protected override async Task InternalProcess()
        {
            if (!TrueSingleton<StoreSingleton>.Instance.TryGetService(out ILoginStoreService logInStore))
            {
                IDrasarioLogger.LogError<GCU3Tags.Leaderboards>("There is no ILoginStoreService. We can't SignIn !!.");
                return;
            }

            if (logInStore.IsLoggedIn == false)
            {
                await logInStore.SignIn();
            }
        }
    }
}
