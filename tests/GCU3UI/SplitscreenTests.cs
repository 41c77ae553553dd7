using System.Linq;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using Drasario.GCU3.RaceMode;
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
        /// split vehicle selection, where each player chooses on his own device, and player 1's start starts the classic race
        /// for the two players. Player 1's car moves under the gamepad's held right trigger, player 2's under the keyboard's up
        /// arrow, held later and shorter (slower): each device drives its own car only. Each player's view has its racing
        /// camera in its own half of the screen and its HUD from the view settings' split HUDs.</summary>
        [Fact]
        public void EachPlayerDrivesHisOwnCarFromHisOwnDeviceInTheSplitScreenRace()
        {
            using var run = new TitleScreenRun();
            run.Play("splitscreen-race.txt");
            var racers = Assert.IsAssignableFrom<ClassicRaceMode>(GameModeManager.Instance.CurrentGameMode).RacersManagementModule;
            var users = Enumerable.Range(0, racers.RacersCount).Select(racers.GetRacerAtIndex).Where(r => r.Data is PlayerRacerData).ToList();
            Assert.Equal(2, users.Count);
            float Speed(int i) => ((VehicleActor)users[i].VehicleActor).DataModule.Speed.ToUnit(SpeedUnit.KMH);
            Assert.IsAssignableFrom<Gamepad>(((PlayerRacerData)users[0].Data).RelatedDevice);
            Assert.IsAssignableFrom<Keyboard>(((PlayerRacerData)users[1].Data).RelatedDevice);
            Assert.True(Speed(1) > 10f && Speed(0) > Speed(1) + 20f, $"player 1's car {Speed(0)} km/h, player 2's {Speed(1)} km/h");
            Assert.NotEqual(users[0].View.SplitViewport, users[1].View.SplitViewport);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(users[i].View.SplitViewport, users[i].View.RacingCamera.Camera.rect);
                Assert.Equal($"RaceHudSplit{i + 1}(Clone)", users[i].GetTransform().GetComponentInChildren<GCU3RaceHudMenu>(true).name);
            }
            Assert.Empty(run.Exceptions);
        }

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }
    }
}
