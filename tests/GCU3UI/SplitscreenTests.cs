using System.Collections.Generic;
using System.Linq;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.Race.UI;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using Drasario.Racing.Racer;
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
        /// for the two players, each with his racing camera in his own half of the screen and his HUD from the view settings'
        /// split HUDs. Each drives his own car to the finish from his own device (player 2 steering his own: the assistance
        /// is the main player's only); player 1 leads the end menus back to the title screen.</summary>
        [Fact]
        public void EachPlayerDrivesHisOwnCarToTheFinishFromHisOwnDeviceInTheSplitScreenRace()
        {
            using var run = new TitleScreenRun();
            var finishers = new List<(InputDevice device, Rect viewport, string hud)>();
            RacerProgression.MarkerPassedEventHandler onLap = data =>
            {
                if (data.isEnd && data.racer.Data is PlayerRacerData user)
                    finishers.Add((user.RelatedDevice, data.racer.View.RacingCamera.Camera.rect, data.racer.GetTransform().GetComponentInChildren<GCU3RaceHudMenu>(true).name));
            };
            RacerProgression.NewLapEvent += onLap;
            try
            {
                // The file's menu lines from press start, its drive from the race's start, then the end menus as each shows.
                TitleScreenRun.PlayLines("splitscreen-race.txt", (frame, line) => frame < 2738);
                Assert.True(run.RunUntil(() => GameModeManager.Instance.CurrentGameMode is Drasario.Racing.Game.RaceMode race && race.IsRaceStarted, 3000));
                TitleScreenRun.PlayLines("splitscreen-race.txt", (frame, line) => frame >= 2738 && frame < 6317);
                Assert.True(run.RunUntil(() => run.Focused<AcrossTheLineMenu>() != null, 4500));
            }
            finally { RacerProgression.NewLapEvent -= onLap; }
            // Player 1 leads the end menus on the gamepad: continue, continue, TITLE SCREEN (down), YES (up).
            Press(run, "buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.ClassicRaceEndMenu>() != null, 600));
            Press(run, "buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<FreeRaceEndMenu>() != null, 600));
            Press(run, "leftStick/down", "buttonSouth");
            Assert.True(run.RunUntil(() => run.Focused<ModalConfirmMenu>() != null, 600));
            Press(run, "leftStick/up", "buttonSouth");
            Assert.Equal(2, finishers.Count);
            Assert.IsAssignableFrom<Gamepad>(finishers[0].device);
            Assert.IsAssignableFrom<Keyboard>(finishers[1].device);
            Assert.NotEqual(finishers[0].viewport, finishers[1].viewport);
            Assert.Equal(new[] { "RaceHudSplit1(Clone)", "RaceHudSplit2(Clone)" }, finishers.Select(f => f.hud));
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            Assert.IsType<TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
            Assert.Empty(run.Exceptions);
        }

        private static void Press(TitleScreenRun run, params string[] buttons)
        {
            foreach (string button in buttons)
            {
                run.RunUntil(() => false, 40);
                run.Gamepad(button);
            }
        }

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }
    }
}
