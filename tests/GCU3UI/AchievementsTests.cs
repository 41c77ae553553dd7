using Steamworks.StandIn;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The root scene's achievement manager (player/Achievements.cs): its agents follow the play and ask the store to
    /// unlock what is reached; here the Steam stand-in is signed in, so the store records the unlock.
    /// </summary>
    [Collection("Engine")]
    public class AchievementsTests
    {
        /// <summary>player/input/credits.txt: the credits watched for a minute unlock the credits watched achievement,
        /// which the Steam achievements parameter maps to its Steam name.</summary>
        [Fact]
        public void CreditsWatchedUnlockTheirSteamAchievement()
        {
            SteamClient.SignIn();
            try
            {
                using var run = new TitleScreenRun();
                run.Play("credits.txt");
                Assert.Contains("CREDITS_WATCHED", SteamClient.Achievements);
                Assert.Empty(run.Exceptions);
            }
            finally
            {
                SteamClient.SignOut();
            }
        }
    }
}
