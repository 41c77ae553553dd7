using Drasario.Core.Game;
using Drasario.GCU3.MyDorvolia;
using Drasario.GCU3.UI;
using UnityEngine.SceneManagement;
using Xunit;

namespace Drasario.Tests.GCU3UI
{
    /// <summary>
    /// Each of free play's other race modes (player/input/countdown.txt, duel.txt, timeattack.txt, gentlerun.txt,
    /// freeroaming.txt): the mode, its race (its setup that mode's), the first vehicle confirmed; the game mode manager
    /// starts the mode's own game mode, found on its scene, for that race.
    /// </summary>
    [Collection("Engine")]
    public class RaceModesTests
    {
        [Theory]
        [InlineData(1, typeof(Drasario.GCU3.Race.CountdownRaceMode), "CountdownRaceMode", typeof(Drasario.GCU3.Catalogs.CountdownRaceModeSetup))]
        [InlineData(2, typeof(Drasario.GCU3.Race.DuelRaceMode), "DuelRaceMode", typeof(Drasario.GCU3.DuelRaceModeSetup))]
        [InlineData(3, typeof(Drasario.GCU3.RaceMode.TimeAttackRaceMode), "TimeAttackRaceMode", typeof(Drasario.GCU3.Catalogs.TimeAttackRaceModeSetup))]
        [InlineData(4, typeof(Drasario.GCU3.Race.GentleRunRaceMode), "GentleRunRaceMode", typeof(Drasario.GCU3.Catalogs.GentleRunRaceModeSetup))]
        [InlineData(5, typeof(Drasario.GCU3.Race.FreeRoamingRaceMode), "FreeRoamingRaceMode", typeof(Drasario.GCU3.Catalogs.FreeRoamingRaceModeSetup))]
        public void ModeChosenInFreePlayStartsItsGameModeOnItsScene(int downs, System.Type mode, string scene, System.Type setup)
        {
            using var run = new TitleScreenRun();
            ToMode(run, downs);

            Assert.True(run.RunUntil(() => mode.IsInstanceOfType(GameModeManager.Instance.CurrentGameMode), 1200));
            Assert.True(SceneManager.GetSceneByName(scene).isLoaded);
            var race = (Drasario.GCU3.Racing.GCU3Race)((Drasario.Racing.Game.RaceMode)GameModeManager.Instance.CurrentGameMode).RaceModeData.Race;
            Assert.IsType(setup, race.RaceModeSetup);
        }

        /// <summary>player/input/highway.txt: the classic race mode's second race, the highway race (its setup holds its
        /// traffic data), starts the classic race with the traffic's modules in place of the race AI's, and its traffic cars
        /// spawn and drive once it runs.</summary>
        [Fact]
        public void HighwayRaceStartsWithItsTrafficDriving()
        {
            using var run = new TitleScreenRun();
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "enter", "enter", "downArrow", "enter", "enter", "enter", "upArrow", "enter" }) Step(run, key);

            Assert.True(run.RunUntil(() => GameModeManager.Instance.CurrentGameMode is Drasario.GCU3.RaceMode.ClassicRaceMode, 1200));
            var race = (Drasario.GCU3.RaceMode.ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.Equal(Drasario.Player.Traffic.HighwayRace, (int)((Drasario.GCU3.Racing.GCU3Race)race.RaceModeData.Race).ScoringUID);
            Assert.True(race.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.Traffic.TrafficManagementModule traffic));
            Assert.False(race.TryGetFirstModuleOfType(out Drasario.GCU3.GameModes.RaceModes.GCU3RaceAiManagementModule _));

            // Once the race runs, its traffic cars are on the road, driven by the traffic AI.
            Assert.True(run.RunUntil(() => race.IsRaceStarted && traffic.TrafficActors.Exists(car => !car.IsDeactivated()
                && car.TrafficDynamicsModule.TrafficDynamics.GetLongitudinalVelocityInKmph() > 10f), 1500));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/freeroaming.txt: free roaming has no laps; escape shows the race's pause menu, whose GIVE UP
        /// (confirmed) finishes the race given up: the free race end menu (retry, race selection, title screen; no shop in
        /// free play), whose TITLE SCREEN (confirmed) goes back to the title menu.</summary>
        [Fact]
        public void FreeRoamingGivenUpEndsOnTheFreeRaceEndMenuThenTheTitleScreen()
        {
            using var run = new TitleScreenRun();
            ToMode(run, 5);
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Race.UI.GCU3RaceHudMenu>() != null, 1500));
            var race = (Drasario.Racing.Game.RaceMode)GameModeManager.Instance.CurrentGameMode;
            bool? gaveUp = null;
            race.RaceFinished += (given, time) => gaveUp = given;
            Assert.True(run.RunUntil(() => race.IsRaceStarted, 1500));
            foreach (string key in new[] { "escape", "downArrow", "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(gaveUp);

            Assert.True(run.RunUntil(() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name == "RaceSelectionButton", 600));
            var buttons = run.Focused<FreeRaceEndMenu>().transform.Find("Buttons");
            Assert.Equal(new[] { "RetryButton", "RaceSelectionButton", "ReturnToTitleScreenButton" }, System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(System.Linq.Enumerable.Cast<UnityEngine.Transform>(buttons), b => b.gameObject.activeSelf), b => b.name)));
            foreach (string key in new[] { "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 1200));
            Assert.IsType<Drasario.GCU3.Game.TitleScreen.TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>Press start (the account menu skipped), free play, alone, the mode (downs from the classic race), its race,
        /// the first vehicle, YES.</summary>
        private static void ToMode(TitleScreenRun run, int downs)
        {
            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            run.RunUntil(() => false, 6); // the title menu ignores presses for its first frames
            foreach (string key in new[] { "downArrow", "enter", "enter" }) Step(run, key);
            for (int i = 0; i < downs; i++) Step(run, "downArrow");
            Step(run, "enter");
            Step(run, "enter");
            Assert.NotNull(run.Focused<VehicleSelectionMenu>());
            foreach (string key in new[] { "enter", "upArrow", "enter" }) Step(run, key);
        }

        private static void Step(TitleScreenRun run, string key)
        {
            run.Key(key);
            run.RunUntil(() => false, 30);
        }
    }
}
