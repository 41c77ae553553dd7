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
    /// starts the mode's own game mode, found on its scene, for that race. The duel goes on to its race. Each mode's race
    /// is retried from the free race end menu (as its input file does): the mode's own retry restarts it, its state reset.
    /// </summary>
    [Collection("Engine")]
    public class RaceModesTests
    {
        /// <summary>The race's objective notifier started with no game mode manager loaded yet (as Awake allows for): no
        /// exception.</summary>
        [Fact]
        public void ObjectiveNotifierStartsBeforeTheGameModeManagerLoads()
        {
            UnityEngine.StandIn.Engine.Reset();
            var errors = new System.Collections.Generic.List<string>();
            UnityEngine.Application.LogCallback onLog = (condition, stackTrace, type) => { if (type == UnityEngine.LogType.Exception) errors.Add(condition); };
            UnityEngine.Application.logMessageReceived += onLog;
            new UnityEngine.GameObject("ObjectiveNotifier").AddComponent<ObjectiveNotifierUI>();
            UnityEngine.StandIn.Engine.RunFrames(1);
            UnityEngine.Application.logMessageReceived -= onLog;

            Assert.Empty(errors);
        }

        [Theory]
        [InlineData(1, typeof(Drasario.GCU3.Race.CountdownRaceMode), "CountdownRaceMode", typeof(Drasario.GCU3.Catalogs.CountdownRaceModeSetup))]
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

        /// <summary>player/input/duel.txt: the duel's opponent, the preset bank's car named from France's names and driven by the
        /// AI, races the user; after the countdown the race starts and the racer view's life bars show each racer's name, full.
        /// The user's car left standing, the gap takes his life until it runs out: the opponent wins, the duel's end menu
        /// shows the loss; its CONTINUE, the free race end menu's RETRY (the duel restarts, both racers at full life again),
        /// GIVE UP and TITLE SCREEN (confirmed) lead back to the title menu.</summary>
        [Fact]
        public void DuelAgainstItsOpponentRunsToItsWinnerAndBackToTheTitle()
        {
            using var run = new TitleScreenRun();
            ToMode(run, 2);
            Assert.True(run.RunUntil(() => GameModeManager.Instance.CurrentGameMode is Drasario.GCU3.Race.DuelRaceMode, 1200));
            var duel = (Drasario.GCU3.Race.DuelRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.IsType<Drasario.GCU3.DuelRaceModeSetup>(((Drasario.GCU3.Racing.GCU3Race)duel.RaceModeData.Race).RaceModeSetup);
            Assert.True(run.RunUntil(() => duel.IsRaceStarted, 3000));
            run.RunUntil(() => false, 2);

            var players = new System.Collections.Generic.List<Drasario.Racing.Racer.IRacer>();
            var opponents = new System.Collections.Generic.List<Drasario.Racing.Racer.IRacer>();
            duel.RacersManagementModule.GetPlayerRacers(ref players);
            duel.RacersManagementModule.GetAIRacers(ref opponents);
            var user = Assert.Single(players);
            var opponent = Assert.Single(opponents);
            Assert.Contains(Drasario.Player.Strings.English, name => name.key.StartsWith("NAME_FRANCE_") && name.text == opponent.Data.Nickname);
            var bars = UnityEngine.Object.FindObjectsOfType<Drasario.GCU3.DuelLifeBarUI>();
            Assert.Equal(2, bars.Length);
            foreach (var bar in bars)
            {
                var racer = bar.name == "OpponentLifeBar" ? opponent : user;
                Assert.All(bar.GetComponentsInChildren<UnityEngine.UI.Slider>(true), slider => Assert.Equal(1000f, slider.value));
                Assert.Contains(bar.GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), text => text.text == racer.Data.Nickname);
            }

            Assert.True(duel.TryGetFirstModuleOfType(out Drasario.GCU3.Race.DuelRaceModeModule module));
            Assert.True(run.RunUntil(() => run.Focused<DuelRaceEndMenu>() != null, 5000));
            Assert.Same(opponent, module.GetWinnerDuelData().Racer);
            Assert.Contains(run.Focused<DuelRaceEndMenu>().GetComponentsInChildren<TMPro.TextMeshProUGUI>(true), text => text.text == "You lost the duel.");
            Step(run, "enter");
            Assert.True(run.RunUntil(() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name == "RaceSelectionButton", 600));
            Retry(run);
            Assert.All(new[] { user, opponent }, racer => Assert.Equal(1000f, module.GetDuelRacerFromID(racer.Id).PlayerLife));
            GiveUp(run);
            foreach (string key in new[] { "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 600));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/highway.txt: the free play's highway race (the classic race mode's second race, whose setup
        /// holds its traffic data) starts the classic race with the traffic's modules in place of the race AI's; its traffic
        /// cars drive once it runs; with no race AI, no steering assistance: the user steers through the four corners to the
        /// finish, the race ends as the classic race does; RETRY restarts it, its traffic laid out again and driving; given up,
        /// TITLE SCREEN goes back to the title menu.</summary>
        [Fact]
        public void HighwayRaceWithItsTrafficDrivingSteeredByTheUserToTheFinishThenTheTitleScreen()
        {
            using var run = new TitleScreenRun();
            bool highway = false, trafficDriving = false, restarted = false, drivingAgain = false;
            Drasario.Racing.Game.RaceMode hooked = null;
            run.Play("highway.txt", () =>
            {
                if (GameModeManager.Instance.CurrentGameMode is not Drasario.GCU3.RaceMode.ClassicRaceMode race
                    || !race.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.Traffic.TrafficManagementModule traffic)) return;
                if (hooked != race) (hooked = race).RestartRace += () => restarted = true;
                highway = (int)((Drasario.GCU3.Racing.GCU3Race)race.RaceModeData.Race).ScoringUID == Drasario.Player.Traffic.HighwayRace
                    && !race.TryGetFirstModuleOfType(out Drasario.GCU3.GameModes.RaceModes.GCU3RaceAiManagementModule _);
                bool driving = race.IsRaceStarted && traffic.TrafficActors.Exists(car => !car.IsDeactivated()
                    && car.TrafficDynamicsModule.TrafficDynamics.GetLongitudinalVelocityInKmph() > 10f);
                trafficDriving |= driving;
                drivingAgain |= restarted && driving;
            });
            Assert.True(highway && trafficDriving);
            Assert.True(drivingAgain); // the file's RETRY from the free race end menu: the traffic is laid out again and drives
            Assert.Contains("AcrossTheLineMenu", run.Contexts);
            Assert.Contains("ClassicRaceEndMenu", run.Contexts);
            Assert.NotNull(run.Focused<TitleScreenMenu>());
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/freeroaming.txt: free roaming has no laps; escape shows the race's pause menu, whose GIVE UP
        /// (confirmed) finishes the race given up: the free race end menu (retry, race selection, title screen; no shop in
        /// free play), whose RETRY (confirmed) restarts the race; given up again, TITLE SCREEN (confirmed) goes back to the title menu.</summary>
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
            Retry(run);
            GiveUp(run);
            foreach (string key in new[] { "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 1200));
            Assert.IsType<Drasario.GCU3.Game.TitleScreen.TitleScreenGameMode>(GameModeManager.Instance.CurrentGameMode);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/countdown.txt and gentlerun.txt: the countdown's target time, and the gentle run's timer with no
        /// points scored, run out: the race finishes lost (not given up), the mode's end menu shows and its continue hands
        /// on to the free race end menu, whose RETRY (confirmed) restarts the race with its time full again; given up, TITLE
        /// SCREEN (confirmed) goes back to the title menu.</summary>
        [Theory]
        [InlineData(1, typeof(Drasario.GCU3.UI.CountdownRaceEndMenu))]
        [InlineData(4, typeof(Drasario.GCU3.UI.GentleRunRaceEndMenu))]
        public void TimerRunningOutLosesTheRaceThenItsEndMenuLeadsBackToTheTitleScreen(int downs, System.Type endMenu)
        {
            using var run = new TitleScreenRun();
            ToMode(run, downs);
            Assert.True(run.RunUntil(() => run.Focused<Drasario.GCU3.Race.UI.GCU3RaceHudMenu>() != null, 1500));
            var race = (Drasario.GCU3.Game.IGCU3RaceMode)GameModeManager.Instance.CurrentGameMode;
            bool? gaveUp = null;
            race.RaceFinished += (given, time) => gaveUp = given;
            float Left() => race.TryGetFirstModuleOfType(out Drasario.GCU3.Race.CountdownRaceModeModule countdown) ? countdown.CurrentTime
                : race.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.GentleRunRaceModeModule gentle) ? gentle.CurrentTimer : -1f;
            Assert.True(run.RunUntil(() => ((Drasario.Racing.Game.RaceMode)race).IsRaceStarted, 600));
            float full = Left();

            Assert.True(run.RunUntil(() => endMenu.IsInstanceOfType(run.Focused<Drasario.Core.UI.IMenu>()), 3600));
            Assert.False(gaveUp);
            Assert.False(race.HasWinRaceMode());
            Assert.True(Left() <= 0f);
            Step(run, "enter");
            Assert.True(run.RunUntil(() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name == "RaceSelectionButton", 600));
            Retry(run);
            Assert.Equal(full, Left(), 0);
            GiveUp(run);
            foreach (string key in new[] { "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 1200));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/countdown-win.txt and gentlerun-win.txt: the user drives (the file's held up arrow, from the race's
        /// start) round the loop to the finish before the time runs out (the countdown's target; the gentle run's timer, fed by
        /// the drive rating's points of each clean section): the race finishes won, and the mode's end menu shows.</summary>
        [Theory]
        [InlineData(1, "countdown-win.txt", typeof(Drasario.GCU3.UI.CountdownRaceEndMenu))]
        [InlineData(4, "gentlerun-win.txt", typeof(Drasario.GCU3.UI.GentleRunRaceEndMenu))]
        public void DrivenToTheFinishBeforeTheTimerRunsOutWinsTheRace(int downs, string file, System.Type endMenu)
        {
            using var run = new TitleScreenRun();
            var race = Drive(run, downs, file, true);
            bool? gaveUp = null;
            race.RaceFinished += (given, time) => gaveUp = given;
            Assert.True(run.RunUntil(() => endMenu.IsInstanceOfType(run.Focused<Drasario.Core.UI.IMenu>()), 3600));
            Assert.False(gaveUp);
            Assert.True(race.HasWinRaceMode());
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/timeattack.txt: the time attack's race starts; its drive (the file's held up arrow, from the
        /// race's start) takes the user's car round the loop to the finish, where the mode ends: the time, the first, is a new
        /// best, saved in the scores save as the race's; the end menu shows the time and the track; continue shows the
        /// leaderboard, back the free race end menu, whose RETRY restarts the race (its time cleared, the best read again from the
        /// save); given up, TITLE SCREEN (confirmed) goes back to the title menu; the next run
        /// (timeattack-beat.txt) beats that best.</summary>
        [Fact]
        public void TimeAttackDrivenToTheFinishSavesItsTimeAsTheBestThenItsMenusLeadBackToTheTitleScreen()
        {
            using var run = new TitleScreenRun();
            var module = DriveTimeAttack(run, "timeattack.txt", true);
            Assert.True(module.CurrentTime > 0 && ((Drasario.GCU3.Game.IGCU3RaceMode)GameModeManager.Instance.CurrentGameMode).HasWinRaceMode());
            Assert.Equal(module.CurrentTime, SavedBest());
            var texts = EndMenuTexts(run);
            Assert.Equal(System.TimeSpan.FromMilliseconds(module.CurrentTime).ToString(@"mm\:ss\.fff"), texts["timeText"]);
            Assert.Equal("Circuit de France", texts["trackNameText"]);

            Step(run, "enter");
            Assert.True(run.RunUntil(() => run.Focused<LeaderboardMenu>() != null, 600));
            Step(run, "escape");
            Assert.True(run.RunUntil(() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name == "RaceSelectionButton", 600));
            int first = module.CurrentTime;
            Retry(run);
            Assert.Equal(-1, module.CurrentTime);
            Assert.Equal(first, module.CurrentBestTime); // read again from the save at the restart
            GiveUp(run);
            foreach (string key in new[] { "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => run.Focused<TitleScreenMenu>() != null, 1200));

            // player/input/timeattack-beat.txt on the next run: its faster drive beats the saved best; the new time is saved
            // and the end menu shows the gap to the old.
            run.NextRun();
            module = DriveTimeAttack(run, "timeattack-beat.txt", false);
            Assert.Equal(first, module.CurrentBestTime);
            Assert.True(module.CurrentTime < first);
            Assert.Equal(module.CurrentTime, SavedBest());
            Assert.Equal("-" + System.TimeSpan.FromMilliseconds(first - module.CurrentTime).ToString(@"mm\:ss\.fff"), EndMenuTexts(run)["timeGapText"]);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>The mode (downs from the classic race) from the title screen; once its race has started, the file's held up
        /// arrow lines are played from the next frame.</summary>
        private static Drasario.GCU3.Game.IGCU3RaceMode Drive(TitleScreenRun run, int downs, string file, bool firstRun)
        {
            ToMode(run, downs, firstRun);
            Assert.True(run.RunUntil(() => GameModeManager.Instance.CurrentGameMode is Drasario.Racing.Game.RaceMode mode && mode.IsRaceStarted, 1500));
            TitleScreenRun.PlayLines(file, (frame, line) => System.Text.RegularExpressions.Regex.IsMatch(line, @"^key upArrow \d+$"));
            return (Drasario.GCU3.Game.IGCU3RaceMode)GameModeManager.Instance.CurrentGameMode;
        }

        /// <summary>The time attack driven by the file to the finish and the mode's end menu.</summary>
        private static Drasario.GCU3.RaceMode.TimeAttackRaceModeModule DriveTimeAttack(TitleScreenRun run, string file, bool firstRun)
        {
            var attack = Assert.IsType<Drasario.GCU3.RaceMode.TimeAttackRaceMode>(Drive(run, 3, file, firstRun));
            Assert.True(attack.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.TimeAttackRaceModeModule module));
            Assert.True(run.RunUntil(() => run.Focused<TimeAttackRaceEndMenu>() != null, 3600));
            return module;
        }

        /// <summary>The time attack race's best time in the scores save.</summary>
        private static int SavedBest()
        {
            var scores = Drasario.GCU3.Save.GCU3SaveStrategy.Instance.GetModule<Drasario.GCU3.Game.Save.GCU3ScoresSaveModule>().ScoresSaveData;
            Assert.True(scores.TryGetTimeAttackScore((Drasario.Core.UniqueId)Drasario.Player.Modes.TimeAttackRace, out var best));
            return best.TimeInMiliseconds;
        }

        private static System.Collections.Generic.Dictionary<string, string> EndMenuTexts(TitleScreenRun run) =>
            System.Linq.Enumerable.ToDictionary(run.Focused<TimeAttackRaceEndMenu>().GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.name, t => t.text);

        /// <summary>The free race end menu's RETRY (confirmed): the mode's own retry (its race loop's machine back to its race
        /// start) restarts the race, counted down and started again.</summary>
        internal static void Retry(TitleScreenRun run)
        {
            var race = (Drasario.Racing.Game.RaceMode)GameModeManager.Instance.CurrentGameMode;
            bool restarted = false;
            race.RestartRace += () => restarted = true;
            foreach (string key in new[] { "upArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(restarted);
            Assert.True(run.RunUntil(() => race.IsRaceStarted, 600));
        }

        /// <summary>The pause menu's GIVE UP (confirmed), then the free race end menu, its RACE SELECTION selected.</summary>
        internal static void GiveUp(TitleScreenRun run)
        {
            foreach (string key in new[] { "escape", "downArrow", "downArrow", "enter", "upArrow", "enter" }) Step(run, key);
            Assert.True(run.RunUntil(() => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject?.name == "RaceSelectionButton", 600));
        }

        /// <summary>Press start (the account menu skipped on the first run; a later run has none), free play, alone, the mode
        /// (downs from the classic race), its race, the first vehicle, YES.</summary>
        private static void ToMode(TitleScreenRun run, int downs, bool firstRun = true)
        {
            Step(run, "enter");
            if (firstRun)
            {
                Assert.True(run.RunUntil(() => run.Focused<MyDorvoliaEmailMenu>() != null, 600));
                foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(run, key);
            }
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
