using System.Collections.Generic;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.GCU3.GameController;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.RaceMode;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using static Drasario.Tests.GCU3UI.TitleScreenMenusTests;

namespace Drasario.Tests.GCU3Race
{
    /// <summary>
    /// The classic race from the title screen (player/input/race-drive.txt), as far as it runs today: the race mode
    /// builds its modules and the user's car and the nine opponents of the free play's
    /// settings on the race's grid, each car's front on its own start spot, the user's on the last (opponents + players - 1),
    /// on the track's network, deformed and closed; the countdown's GO rumbles the user's gamepad through the game's
    /// vibration controller on the user's car; the opponents, driven by the game's AI, leave the grid at speed; the user
    /// drives round the loop (the game's steering assistance steering), past the three checkpoints to the finish, which a
    /// distance objective counts in metres and a finished-races objective as one race; the end menu's results, then the title screen again.
    /// </summary>
    [Collection("Engine")]
    public class ClassicRaceTests
    {
        [Fact]
        public void RaceModePutsTheUserAndItsOpponentsOnTheGridOnTheDeformedTrack()
        {
            using var run = new Drasario.Tests.GCU3UI.TitleScreenRun();
            Press("enter");
            // On a fresh save the account menu shows first; down twice to skip, which ends it.
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused() is TitleScreenMenuContext, 600));
            Engine.RunFrames(6);
            // Free play, alone, the classic race, the race in France, its settings, the first vehicle, YES.
            foreach (string key in new[] { "downArrow", "enter", "enter", "enter", "enter", "enter", "enter", "upArrow", "enter" }) Step(key);

            var cars = new List<VehicleActor>();
            Assert.True(run.RunUntil(() => GameModeManager.Instance.CurrentGameMode is ClassicRaceMode && Built(cars) == 10, 3000));
            List<Vector3> spots = Spots();
            var taken = new HashSet<int>();
            foreach (VehicleActor car in cars)
            {
                int spot = spots.FindIndex(position => position == Front(car));
                Assert.True(spot >= 0 && taken.Add(spot));
            }
            VehicleActor user = Assert.Single(cars, car => ((VehicleActorBuildParameters)car.Builder.BuildRequest.BuildParameters).RacerData is PlayerRacerData);
            Assert.True(spots[9] == Front(user));
            // The track's network (Track_France's blocks) is built, deformed and closed: the streaming warm-up goes on.
            Assert.True(Drasario.TrackCommon.CurrentTrack.Deformed && Drasario.TrackCommon.CurrentTrack.IsClosed);
            Assert.Empty(run.Exceptions);

            // The game's vibration controller on the user's car: the gamepad, once used, takes it over, and the countdown's
            // GO plays on both of its motors for the vibration's time (0.2 s), after which they stop.
            GCU3CarVibrationController vibration = null;
            Assert.True(run.RunUntil(() => (vibration = user.GetComponent<GCU3CarVibrationController>()) != null, 600));
            run.Gamepad("leftShoulder");
            Assert.IsAssignableFrom<Gamepad>(vibration.InputDevice);
            var pad = Assert.IsType<GamepadVibrationControl>(vibration.VibrationControl);
            Assert.True(run.RunUntil(() => pad.LeftMotorAmplitude == 1f && pad.RightMotorAmplitude == 1f, 600));
            Engine.RunFor(0.5f);
            Assert.Equal(0f, pad.LeftMotorAmplitude);
            Assert.Equal(0f, pad.RightMotorAmplitude);

            // The opponents, driven by the game's AI along the racing line, leave the grid at speed.
            Engine.RunFor(5f);
            foreach (VehicleActor car in cars)
                if (car != user) Assert.True(car.DataModule.Speed.ToUnit(Drasario.Core.SpeedUnit.KMH) > 30f);

            // An opponent's mass level changed during the race is applied at its dynamics' next export and kept there:
            // a few frames later its dynamics weigh the new level's mass.
            Drasario.Vehicle.Dynamics opponent = cars.Find(car => car != user).DynamicsModule.Dynamics;
            float level = opponent.DynamicSettings.MassLevel + 1f;
            opponent.DynamicSettings.MassLevel = level;
            Engine.RunFrames(3);
            Assert.Equal(opponent.DynamicsData.ComputeMass(level), opponent.Mass);

            // A distance objective (a Game Center achievement of 1000 m whose requirement is the racing distance one)
            // follows the race: at its finish it counts the metres the user has driven (some 800 from the grid); a
            // finished-races objective of 5 races counts it as one.
            Drasario.Common.Objectives.GameCenterAchievement Objective(double count, Drasario.Game.Objectives.Requirements.IBaseRequirement requirement)
            {
                var achievement = new Drasario.Common.Objectives.GameCenterAchievement(Drasario.Player.SceneFile.Set(new Drasario.Common.Objectives.GameCenterAchievementDescription(),
                    ("_objectiveCount", count), ("_requirementValidator", Drasario.Player.SceneFile.Set(new Drasario.Game.Objectives.Requirements.RequirementValidator(),
                        ("_requirementsRoot", requirement)))), 0, new Drasario.Common.Social.DefaultSocialPlatformProvider());
                achievement.Initialize();
                achievement.Enable();
                return achievement;
            }
            var objective = Objective(1000.0, new Drasario.Racing.Objectives.Requirements.DistanceRequirement());
            var races = Objective(5.0, new Drasario.Racing.Objectives.Requirements.FinishRaceRequirement());
            double metres = 0;

            // The drive (the race's lines of player/input/race-drive.txt, from here): the game's steering assistance steers
            // the user's car round the loop under the accelerate the user gives; the race's own events report the three
            // checkpoints and the finish.
            var markers = new List<RacerLapData>();
            RacerProgression.MarkerPassedEventHandler onMarker = data => { if (ReferenceEquals(data.racer?.VehicleActor, user)) markers.Add(data); };
            RacerProgression.CheckpointEvent += onMarker;
            RacerProgression.NewLapEvent += onMarker;
            try
            {
                // The race's lines of the drive's input file (those from the race's start on), from the next frame.
                Drasario.Tests.GCU3UI.TitleScreenRun.PlayLines("race-drive.txt", (frame, line) => frame >= 2250);
                Assert.True(run.RunUntil(() => markers.Exists(data => data.isEnd), 3000));
            }
            finally
            {
                RacerProgression.CheckpointEvent -= onMarker;
                RacerProgression.NewLapEvent -= onMarker;
            }
            Assert.Equal(new[] { 1, 2, 3 }, markers.FindAll(data => !data.isEnd).ConvertAll(data => data.markerIndex));
            // The car's distance sensor reads the distance its dynamics travelled round the lap (some 800 m).
            Assert.True(user.TryGetFirstModule(out Drasario.GCU3.Sensors.SensorsActorModule sensors));
            var distance = sensors.RetrieveSensor(ScriptableObject.CreateInstance<Drasario.GCU3.Sensors.DistanceSensorAsset>());
            Assert.Equal(user.DynamicsModule.Distance, distance.RetrieveValue());
            Assert.True(distance.RetrieveValue() > 500f);
            Assert.True(run.RunUntil(() => objective.TryRetrieveProgression(default, out metres) && metres > 0, 600));
            Assert.InRange(metres, 400, user.DynamicsModule.Distance + 1);
            Assert.True(races.TryRetrieveProgression(default, out double finished));
            Assert.Equal(1.0, finished, 3);
            foreach (var achievement in new[] { objective, races })
            {
                achievement.Disable();
                achievement.Delete();
            }

            // The file's end: past the across-the-line menu, the end menu's results rank the ten racers in order, the
            // user's row with its time; its continue, then the free race end menu's TITLE SCREEN (confirmed).
            var rows = new List<Drasario.GCU3.Race.UI.EndRaceLeaderboardItem>();
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.ClassicRaceEndMenu
                && (rows = new List<Drasario.GCU3.Race.UI.EndRaceLeaderboardItem>(Object.FindObjectsOfType<Drasario.GCU3.Race.UI.EndRaceLeaderboardItem>())).Count == 10, 600));
            string Text(Component row, string field) => ((TMPro.TextMeshProUGUI)Drasario.Player.SceneFile.Get(row, field)).text;
            Assert.Equal(new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" }, rows.ConvertAll(row => Text(row, "_rankText")));
            var mine = Assert.Single(rows, row => row.RacerId == markers[0].racer.Id);
            Assert.Matches(@"^\d\d:\d\d\.\d\d\d$", Text(mine, "_timeText"));
            Assert.True(run.RunUntil(() => Focused()?.Handler is TitleScreenMenu, 1200));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/race-intro.txt: the track's intro cinematic plays before the countdown, with its menu; enter
        /// presses its skip button: the intro stops, the countdown starts at once and the race after it (the intro's own three
        /// seconds not awaited).</summary>
        [Fact]
        public void TheTracksIntroCinematicPlaysBeforeTheCountdownAndItsSkipButtonSkipsIt()
        {
            using var run = new Drasario.Tests.GCU3UI.TitleScreenRun();
            Press("enter");
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused() is TitleScreenMenuContext, 600));
            Engine.RunFrames(6);
            foreach (string key in new[] { "downArrow", "enter", "enter", "enter", "enter", "enter", "enter", "upArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.Race.UI.RaceCinematicIntroMenu, 3000));
            var race = (ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            Assert.True(race.TryGetFirstModuleOfType(out RaceCinematicIntroGameModeModule intro));
            Assert.True(intro.RaceCinematicIntro.gameObject.activeSelf);
            Engine.RunFrames(30);
            Step("enter");
            Assert.False(intro.RaceCinematicIntro.gameObject.activeSelf);
            Assert.True(run.RunUntil(() => race.IsRaceStarted, 300));

            // A countdown menu without a director hides the user's HUD, then shows it again and finishes on the next frame.
            var hud = Object.FindObjectOfType<Drasario.GCU3.Race.UI.GCU3RaceHudMenu>();
            Assert.True(hud.Enabled);
            var menu = new GameObject("Countdown");
            menu.SetActive(false);
            var countdown = Drasario.Player.SceneFile.Set(menu.AddComponent<Drasario.GCU3.Race.UI.RaceCountDownMenu>(), ("_group", menu.AddComponent<CanvasGroup>()));
            menu.SetActive(true);
            bool finished = false;
            countdown.Play(() => finished = true);
            Engine.RunFrames(2);
            Assert.True(finished && hud.Enabled);
            Assert.Empty(run.Exceptions);
        }

        /// <summary>player/input/race.txt: once the race has started, escape shows its pause menu, whose GIVE UP (confirmed)
        /// finishes the race given up; a race given up skips the classic race's end menu (its results) for the free race
        /// end menu. Then race-retry.txt's RETRY and RACE SELECTION: RETRY (confirmed) restarts the race, its racers back on
        /// their start spots, counted down and started again; given up again, RACE SELECTION shows the race mode selection,
        /// back returns to the free race end menu and its TITLE SCREEN (confirmed) to the title menu.</summary>
        [Fact]
        public void RaceGivenUpSkipsItsEndMenuForTheFreeRaceEndMenuWhoseRetryRestartsItOnTheGrid()
        {
            using var run = new Drasario.Tests.GCU3UI.TitleScreenRun();
            Press("enter");
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.MyDorvolia.MyDorvoliaEmailMenu, 600));
            foreach (string key in new[] { "downArrow", "downArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused() is TitleScreenMenuContext, 600));
            Engine.RunFrames(6);
            foreach (string key in new[] { "downArrow", "enter", "enter", "enter", "enter", "enter", "enter", "upArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused()?.Handler is Drasario.GCU3.Race.UI.GCU3RaceHudMenu, 3000));
            var race = (ClassicRaceMode)GameModeManager.Instance.CurrentGameMode;
            var cars = new List<VehicleActor>();
            Assert.True(run.RunUntil(() => Built(cars) == 10 && cars.Exists(car => car.DataModule.Speed.ToUnit(Drasario.Core.SpeedUnit.KMH) > 30f), 600));

            Drasario.Tests.GCU3UI.RaceModesTests.GiveUp(run);
            Assert.True(race.HasGiveUp);
            Assert.DoesNotContain(nameof(Drasario.GCU3.ClassicRaceEndMenu), run.Contexts);
            Drasario.Tests.GCU3UI.RaceModesTests.Retry(run);
            List<Vector3> spots = Spots();
            Assert.All(cars, car => Assert.Contains(spots, spot => spot == Front(car)));

            Drasario.Tests.GCU3UI.RaceModesTests.GiveUp(run);
            Step("enter");
            Assert.IsType<RaceModeSelectionMenu>(Focused()?.Handler);
            foreach (string key in new[] { "escape", "downArrow", "enter", "upArrow", "enter" }) Step(key);
            Assert.True(run.RunUntil(() => Focused()?.Handler is TitleScreenMenu, 1200));
            Assert.Empty(run.Exceptions);
        }

        /// <summary>The highway's distance back-on-track trigger, the user's car a few gates short of the start line
        /// (lap 0) and its opponent just over it (lap 1), some 50 m apart on the loop: the gap counts the laps, so the user
        /// is not put back on the track.</summary>
        [Fact]
        public void HighwayDistanceTriggerCountsTheLapsAcrossTheStartLine()
        {
            Engine.Reset();
            Engine.Build(Drasario.Player.TrackFrance.Build);
            Assert.True(Drasario.RacingLine.DOTS.RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(false, out Drasario.RacingLine.DOTS.RacingLineDataContainer container));
            var racingLine = new Drasario.RacingLine.DOTS.RacingLine(container);
            var parameters = new Drasario.RacingLine.DOTS.RacingLineRegistrationParameters(new Drasario.RacingLine.DOTS.GateLinkEligibilityParameters(true, 50f, 50f, true, true, true, 1f, 17f, -3f),
                Drasario.RacingLine.DOTS.RouteEligibilityParameters.NULL);
            using var world = new Unity.Entities.World("Highway");
            var em = world.EntityManager;
            em.CreateSingleton(new Drasario.DOTS.FixedDeltaTimeComponentData { DeltaTime = 1f / 60f });
            Unity.Entities.Entity Car(int gate, short lap)
            {
                Assert.True(Drasario.RacingLine.DOTS.RacingLineRegistrationRequests.TryRegisterOnRacingLine(Drasario.Player.TrackFrance.Offset(gate, 0f, 0f), racingLine, parameters, out var result));
                Unity.Entities.Entity car = em.CreateEntity();
                em.AddComponentData(car, new Drasario.RacingLine.DOTS.RacingLineRegistration { value = result.racingLineRegistrationData });
                em.AddComponentData(car, new Drasario.RacingLine.DOTS.RacingLineLap { CurrentLapIndex = lap });
                em.AddComponentData(car, new Drasario.RacingLine.DOTS.CrossedCheckpoint());
                return car;
            }
            Unity.Entities.Entity opponent = Car(1, 1), user = Car(Drasario.Player.TrackFrance.Gates.Length - 2, 0);
            em.AddComponent<Drasario.DOTS.ActivateTag>(user);
            em.AddComponentData(user, new Drasario.GCU3.Dynamics.BackOnTrackExecutionContextComponentData());
            em.AddComponentData(user, new Drasario.Vehicle.DOTS.CarDynamicsComponentData());
            em.AddComponentData(user, new Drasario.Vehicle.DOTS.VehicleDynamicsComponentData());
            em.AddComponentData(user, new Drasario.RacingLine.DOTS.RacingLineContainer { racingLine = racingLine });
            new Drasario.GCU3.Catalogs.DistanceBackOnTrackTriggerHighwayData().AddComponentData(em, user, opponent);

            world.CreateSystem<Drasario.GCU3.Dynamics.DistanceBackOnTrackTriggerHighwayUpdateSystem>().Update(world.Unmanaged);
            em.CompleteAllTrackedJobs();

            Assert.False(em.GetComponentData<Drasario.GCU3.Dynamics.BackOnTrackExecutionContextComponentData>(user).NativeBackOnTrackExecutionContext.IsBackOnTrackRequired);
            Assert.Equal(0, em.GetComponentData<Drasario.RacingLine.DOTS.RacingLineLap>(user).CurrentLapIndex);
            Drasario.RacingLine.DOTS.RacingLineDataContainersManager.Instance.DisposeRacingLineDataContainer(container.Id);
        }

        private static void Step(string key)
        {
            Press(key);
            Engine.RunFrames(30);
        }

        /// <summary>The front of the car's dynamics (half its body's length ahead of it), which the race puts on its start
        /// spot (the car's object follows its dynamics' pose once they run).</summary>
        private static Vector3 Front(VehicleActor car)
        {
            Drasario.Vehicle.Dynamics dynamics = car.DynamicsModule.Dynamics;
            return dynamics.Position + dynamics.Rotation * Vector3.forward * dynamics.LocalBounds.extents.z;
        }

        /// <summary>How many cars are built (initialized) in the race's scenes, listed.</summary>
        private static int Built(List<VehicleActor> cars)
        {
            cars.Clear();
            foreach (VehicleActor car in Object.FindObjectsOfType<VehicleActor>())
            {
                if (car.IsInitialized) cars.Add(car);
            }
            return cars.Count;
        }

        /// <summary>The race's start spots, as its description holds them.</summary>
        private static List<Vector3> Spots()
        {
            var spots = new List<Vector3>();
            foreach (object spot in (System.Collections.IList)Drasario.Player.SceneFile.Get(Drasario.Player.RaceCourse.Grid(), "_raceStartLocations"))
                spots.Add(((Drasario.Racing.Game.VehiclesPlacement.SpecificLocation)spot).Position);
            return spots;
        }
    }
}
