using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The leaderboard of a time attack race (player/input/leaderboard.txt): from the race selection, the gamepad's north
    /// button (the alternative menu) opens it on the race's leaderboard for the vehicle category; the store is signed
    /// out, so it shows its error root, and back closes it.
    /// </summary>
    [Collection("Engine")]
    public class LeaderboardTests
    {
        [Fact]
        public void TimeAttackLeaderboardShowsItsNotSignedInErrorAndBackClosesIt()
        {
            using var run = new TitleScreenRun();
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "enter", "downArrow", "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.NotNull(run.Focused<RaceSelectionMenu>());

            run.Gamepad("buttonNorth");
            Assert.True(run.RunUntil(() => run.Focused<LeaderboardMenu>() != null, 60));
            var menu = run.Focused<LeaderboardMenu>();
            var errorRoot = menu.transform.Find("errorRootGameObject").gameObject;
            Assert.True(run.RunUntil(() => errorRoot.activeSelf, 60));
            Assert.False(menu.transform.Find("leaderboardRootGameObject").gameObject.activeSelf);
            Assert.Equal("Open", menu.transform.Find("categoryNameText").GetComponent<TMPro.TextMeshProUGUI>().text);

            Step(run, "escape");
            Assert.NotNull(run.Focused<RaceSelectionMenu>());
            Assert.False(menu.Enabled);
            Assert.Empty(run.Exceptions);
        }

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }
    }
}
