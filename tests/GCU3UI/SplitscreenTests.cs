using Drasario.GCU3.Inputs;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// The split screen's device attribution (player/input/splitscreen.txt): free play, split screen; each of the two
    /// players presses on a device of its own (the keyboard, the gamepad), next is then enabled, and it leads to the
    /// race mode selection for two players.
    /// </summary>
    [Collection("Engine")]
    public class SplitscreenTests
    {
        [Fact]
        public void KeyboardAndGamepadPlayersCompleteTheDeviceAttribution()
        {
            using var run = new TitleScreenRun();
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "downArrow", "enter" }) Step(run, key);
            var attribution = run.Focused<DeviceAttributionMenu>();
            Assert.NotNull(attribution);
            var next = attribution.transform.Find("DeviceAttributionUI/NextButton").GetComponent<Button>();
            Assert.False(next.interactable);

            // Player 1 presses on the keyboard: one player has a device, next stays disabled.
            Step(run, "space");
            Assert.IsAssignableFrom<Keyboard>(Assert.Single(PlayerInput.GetPlayerByIndex(0).devices));
            Assert.False(next.interactable);
            // Player 2 presses on the gamepad: both have one, next is enabled.
            run.Gamepad("buttonSouth");
            Assert.True(run.RunUntil(() => next.interactable, 30));
            Assert.IsAssignableFrom<Gamepad>(Assert.Single(PlayerInput.GetPlayerByIndex(1).devices));

            Step(run, "enter");
            Assert.NotNull(run.Focused<RaceModeSelectionMenu>());
            Assert.Equal(2, GCU3InputManager.Instance.MinPlayerCount);
            Assert.Equal(2, PlayerInput.all.Count);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/splitscreen-race.txt: player 1 on the gamepad, player 2 on the keyboard; player 1 leads to the
        /// split vehicle selection, where each player chooses on his own device (each player's event system runs its own
        /// input module), and player 1's start starts the race for the two players.</summary>
        [Fact]
        public void EachPlayerChoosesHisVehicleAndTheRaceStartsForBoth()
        {
            using var run = new TitleScreenRun();
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "downArrow", "enter" }) Step(run, key);
            Pad(run, "buttonSouth");
            Step(run, "space");
            Step(run, "enter");
            foreach (string button in new[] { "buttonSouth", "buttonSouth", "buttonSouth" }) Pad(run, button);
            var split = run.Focused<SplitVehicleSelectionMenu>();
            Assert.NotNull(split);

            Pad(run, "buttonSouth");
            Step(run, "enter");
            Pad(run, "start");
            Assert.True(run.RunUntil(() => Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode is Drasario.GCU3.RaceMode.ClassicRaceMode, 1200));
            var race = (Drasario.GCU3.RaceMode.ClassicRaceMode)Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode;
            Assert.Equal(2, System.Linq.Enumerable.Count(race.RaceModeData.PredefinedRacers, r => r is Drasario.Racing.Racer.PlayerRacerData));
        }

        private static void Pad(TitleScreenRun run, string button)
        {
            run.Gamepad(button);
            run.RunUntil(() => false, 30);
        }

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }
    }
}
