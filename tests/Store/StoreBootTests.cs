/*
 * Boots the store services through the store boot step with Steam settings and checks which
 * services the process-wide store singleton ends up holding. It also checks the sign-in step and
 * how the content service handles an unknown DLC. Finally it checks which user id the analytics
 * helper reports before and after boot. Every test resets the singleton in a finally block so that
 * no state leaks into the next one.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.GCU3;
using Drasario.GCU3.Analytics.LoginServices;
using Drasario.GCU3.Game.Boot;
using Drasario.Store.Leaderboard;
using Drasario.Store.Leaderboard.Steam;
using Drasario.StoreAchievement;
using Drasario.StoreAchievement.Steam;
using Drasario.StoreCommon;
using Drasario.StoreCommon.Steam;
using Drasario.StoreContent;
using UnityEngine;
using Xunit;

namespace Drasario.Tests.Store
{
    // The store singleton is process-wide, and the settings assets are engine objects that an
    // engine reset destroys: these tests run in the engine's collection, one after the other.
    [Collection("Engine")]
    public class StoreBootTests
    {
        /// <summary>
        /// The GUID of the only DLC listed in the content parameters below.
        /// </summary>
        static readonly DrasarioGUID OwnedNowhere = new DrasarioGUID(1, 2, 3, 4);

        /// <summary>
        /// OnAfterDeserialize is called directly, as the engine would after loading the asset, so
        /// anything it derives from the added Steam entry is in place before use.
        /// </summary>
        static LoginSettingsSerializedDatabase LoginSettings()
        {
            var database = ScriptableObject.CreateInstance<LoginSettingsSerializedDatabase>();
            database.LoginSettings.Add(new SteamSerializedLoginSettings());
            database.OnAfterDeserialize();
            return database;
        }

        /// <summary>
        /// A single Steam leaderboard reference pairs "TimeAttack" with "time_attack".
        /// </summary>
        static LeaderboardSettingsSerializedDatabase LeaderboardSettings()
        {
            var database = ScriptableObject.CreateInstance<LeaderboardSettingsSerializedDatabase>();
            database.LeaderboardSettings.Add(new SteamSerializedLeaderboardSettings(new[] { new SteamLeaderboardStoreReferenceSerialized("TimeAttack", "time_attack") }));
            database.OnAfterDeserialize();
            return database;
        }

        /// <summary>
        /// Lists one DLC under OwnedNowhere, named "Pack", with the number 4242.
        /// </summary>
        static ContentStoreParameters ContentParameters()
        {
            var parameters = ScriptableObject.CreateInstance<ContentStoreParameters>();
            parameters.DLCs.Add(new DLCIdentifier(OwnedNowhere, "Pack", 4242));
            return parameters;
        }

        static DefaultStoreAchievementsParameters AchievementParameters()
        {
            var parameters = ScriptableObject.CreateInstance<DefaultStoreAchievementsParameters>();
            parameters.Parameters.Add(new DefaultSteamStoreAchievementsParameter());
            return parameters;
        }

        /// <summary>
        /// The four initializers always run in this order, and only the login settings differ
        /// between tests.
        /// </summary>
        static Task Boot(LoginSettingsSerializedDatabase login) =>
            new StoreBootstep(new IStoreServiceInitializer[]
            {
                new LoginStoreServiceInitializer(login),
                new LeaderboardServiceInitializer(LeaderboardSettings()),
                new ContentStoreServiceInitializer(ContentParameters()),
                new AchievementServiceInitializer(AchievementParameters()),
            }).Process();

        [Fact]
        public async Task BootPicksTheSteamServicesAndTheSignInStepGoesOnWhenRefused()
        {
            // Nullify in the finally block drops the singleton even when an assertion fails, so
            // the next boot starts empty.
            try
            {
                await Boot(LoginSettings());
                StoreSingleton store = StoreSingleton.Instance;

                // Each service is checked for its Steam implementation, apart from content, where
                // only its presence is checked.
                Assert.True(store.TryGetService(out ILoginStoreService login));
                Assert.IsType<SteamLoginStoreService>(login);
                Assert.True(store.TryGetService(out ILeaderboardStoreService leaderboard));
                Assert.IsType<SteamLeaderboardService>(leaderboard);
                Assert.True(store.HasService<IContentStoreService>());
                Assert.True(store.TryGetService(out IAchievementStoreService achievements));
                Assert.IsType<SteamAchievementStoreService>(achievements);

                // The boot's sign-in step asks, is refused, and the boot goes on.
                var signInStep = new GCU3StoreSignInBootStep();
                await signInStep.Process();
                Assert.True(signInStep.IsDone);
            }
            finally
            {
                StoreSingleton.Nullify();
            }
        }

        [Fact]
        public async Task WithoutLoginSettingsTheLeaderboardIsLeftOutAndTheOtherServicesStillCome()
        {
            try
            {
                // An empty login database leaves out login and also leaderboard, while content and
                // achievements still come.
                await Boot(ScriptableObject.CreateInstance<LoginSettingsSerializedDatabase>());
                StoreSingleton store = StoreSingleton.Instance;

                Assert.False(store.HasService<ILoginStoreService>());
                Assert.False(store.HasService<ILeaderboardStoreService>());
                Assert.True(store.HasService<IContentStoreService>());
                Assert.True(store.HasService<IAchievementStoreService>());
            }
            finally
            {
                StoreSingleton.Nullify();
            }
        }

        [Fact]
        public async Task ContentStoreRefusesAGuidItDoesNotSell()
        {
            try
            {
                await Boot(LoginSettings());
                Assert.True(StoreSingleton.Instance.TryGetService(out IContentStoreService content));
                // A GUID absent from the DLC list makes HasDLC throw DLCNotFoundException rather
                // than return false.
                await Assert.ThrowsAsync<DLCNotFoundException>(() => content.HasDLC(new DrasarioGUID(9, 9, 9, 9)));
            }
            finally
            {
                StoreSingleton.Nullify();
            }
        }

        [Fact]
        public async Task AnalyticsUserFallsBackToTheDeviceWithoutSteamLogin()
        {
            try
            {
                // This runs before any boot, with no login service yet. The helper still reports
                // "STEAM" and falls back to the device's unique identifier.
                LoginStoreServicesUserHelper.GetAuthSystemInfoAndUserId(out string authSystem, out string userId);
                Assert.Equal("STEAM", authSystem);
                Assert.Equal(SystemInfo.deviceUniqueIdentifier, userId);

                await Boot(LoginSettings());
                LoginStoreServicesUserHelper.GetAuthSystemInfoAndUserId(out _, out userId);
                // Once the Steam login service exists, the user id becomes the Steam ID in string
                // form.
                Assert.Equal(Steamworks.SteamUser.GetSteamID().ToString(), userId);
            }
            finally
            {
                StoreSingleton.Nullify();
            }
        }
    }
}
