// The race, as text: while a race mode runs, the player prints its countdown (the countdown module's events), the
// race's start (with each racer's lap and progress on the grid), finish and restart (RaceMode's events), each checkpoint and lap that a racer's progression reports
// (RacerProgression's events, the finish among them), and each second of the race the user's car's (each user's, with
// the device that drives it) speed, lap and progress along the racing line (the normalized distance that the racing
// line analysis gives its car), each five seconds the same, with its position, for each opponent, in a race with
// traffic its cars on the road, and in a duel each life update of the racer behind (the duel module's) and the duel's winner when it finishes;
// a time attack's finish with the run's time, the best time the save held and whether it is beaten (the mode's module's);
// a countdown's and a gentle run's finish with what the mode decided, won or lost, and the time its module had left, and
// in a gentle run each drive rating's trigger as it scores, with the timer it leaves.
using System;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.RacingLine.DOTS;
using Unity.Entities;
using UnityEngine;
using UnityEngine.StandIn;

namespace Drasario.Player
{
    public static class RacePrinter
    {
        private static RaceMode s_Race;
        private static Drasario.GCU3.RaceMode.CountdownModule s_Countdown;
        private static Drasario.GCU3.Race.DuelRaceModeModule s_Duel;
        private static Drasario.GCU3.RaceMode.GentleRunRaceModeModule s_Gentle;

        public static void Start()
        {
            RacerProgression.CheckpointEvent += data => Print("checkpoint", data);
            RacerProgression.NewLapEvent += data => Print(data.isEnd ? "finish" : "lap", data);
            Engine.SetBuiltIn(typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering), Update);
        }

        private static void Update()
        {
            RaceMode race = GameModeManager.HasInstance ? GameModeManager.Instance.CurrentGameMode as RaceMode : null;
            if (race != s_Race && race != null)
            {
                race.RaceStarted += () => Console.WriteLine($"race at frame {Time.frameCount}: started{Grid(race)}");
                race.RaceFinished += (gaveUp, time) => Console.WriteLine($"race at frame {Time.frameCount}: finished{(gaveUp ? " (given up)" : string.Empty)}{TimeAttack(race)}{Timed(race)}");
                race.RestartRace += () => Console.WriteLine($"race at frame {Time.frameCount}: restarted (retry)");
            }
            if (race != s_Race) { s_Countdown = null; s_Duel = null; s_Gentle = null; }
            s_Race = race;
            if (race != null && s_Countdown == null && race.TryGetFirstModuleOfType(out s_Countdown))
            {
                s_Countdown.CountdownStarted += () => Console.WriteLine($"race at frame {Time.frameCount}: countdown started");
                s_Countdown.CountdownFinished += () => Console.WriteLine($"race at frame {Time.frameCount}: countdown finished");
            }
            if (race != null && s_Duel == null && race.TryGetFirstModuleOfType(out s_Duel))
            {
                var duel = s_Duel;
                duel.OnPlayersLifeUpdate += behind => Console.WriteLine($"race at frame {Time.frameCount}: duel: racer {behind.Racer.Id} " +
                    $"({behind.Racer.VehicleActor?.name}) behind by {duel.DistanceBetweenPlayer:0.0} m, life {behind.PlayerLife:0} of {behind.TotalLife:0}");
                duel.OnDuelFinished += () => Console.WriteLine($"race at frame {Time.frameCount}: duel finished, winner racer {duel.GetWinnerDuelData()?.Racer.Id}");
            }
            if (race != null && s_Gentle == null && race.TryGetFirstModuleOfType(out s_Gentle)
                && race.TryGetFirstModuleOfType(out Drasario.GCU3.Game.DriveRating.DriveRatingGameModeModule rating))
            {
                var gentle = s_Gentle;
                rating.TriggerActivated += (trigger, settings, name) => Console.WriteLine($"race at frame {Time.frameCount}: drive rating: " +
                    $"{name ?? settings.DisplayName}, {trigger.CumulatedPoints:0} points; gentle run's timer {gentle.CurrentTimer:0.0} s");
            }
            if (race == null || !race.IsRaceStarted || Time.frameCount % 60 != 0 || race.RacersManagementModule == null) return;
            for (int i = 0; i < race.RacersManagementModule.RacersCount; i++)
            {
                IRacer racer = race.RacersManagementModule.GetRacerAtIndex(i);
                if (racer?.VehicleActor is VehicleActor car && car.IsControlledByPlayer)
                {
                    float speed = car.DataModule != null ? car.DataModule.Speed.ToUnit(Drasario.Core.SpeedUnit.KMH) : 0f;
                    string device = racer.Data is PlayerRacerData user ? $" ({user.RelatedDevice?.name})" : string.Empty;
                    Console.WriteLine($"race at frame {Time.frameCount}: user's car{device} {speed:0.0} km/h, lap {racer.Progression?.CurrentLap}, progress {Progress(car):0.000}");
                    if (Time.frameCount % 300 == 0) PrintTraffic(race, car.transform.position);
                }
                else if (racer?.VehicleActor is VehicleActor opponent && Time.frameCount % 300 == 0)
                {
                    float speed = opponent.DataModule != null ? opponent.DataModule.Speed.ToUnit(Drasario.Core.SpeedUnit.KMH) : 0f;
                    Console.WriteLine($"race at frame {Time.frameCount}: opponent {racer.Id} {speed:0.0} km/h at {opponent.transform.position}, lap {racer.Progression?.CurrentLap}, progress {Progress(opponent):0.000}");
                }
            }
        }

        /// <summary>A race with traffic: its cars on the road (active) of all it created, the nearest one's distance from the
        /// user's car and the fastest one's speed.</summary>
        private static void PrintTraffic(RaceMode race, Vector3 user)
        {
            if (!race.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.Traffic.TrafficManagementModule traffic)) return;
            int onRoad = 0;
            float nearest = float.PositiveInfinity, fastest = 0f;
            foreach (Drasario.GCU3.Actor.TrafficActor car in traffic.TrafficActors)
            {
                if (car.IsDeactivated()) continue;
                onRoad++;
                nearest = Mathf.Min(nearest, Vector3.Distance(car.transform.position, user));
                fastest = Mathf.Max(fastest, car.TrafficDynamicsModule.TrafficDynamics.GetLongitudinalVelocityInKmph());
            }
            Console.WriteLine($"race at frame {Time.frameCount}: traffic {onRoad} of {traffic.TrafficActors.Count} cars on the road, the nearest {nearest:0.0} m from the user's car, the fastest {fastest:0.0} km/h");
        }

        /// <summary>In a time attack, the run's time, the best time that the save held at its start and whether it is beaten.</summary>
        private static string TimeAttack(RaceMode race) => race is Drasario.GCU3.RaceMode.TimeAttackRaceMode attack
            && attack.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.TimeAttackRaceModeModule module)
            ? $", time attack's time {module.CurrentTime} ms, best saved {module.CurrentBestTime} ms: {(attack.HasWinRaceMode() ? "a new best" : "not beaten")}" : string.Empty;

        /// <summary>In a countdown or a gentle run, what the mode decided (won or lost) and the time its module had left.</summary>
        private static string Timed(RaceMode race) => race is Drasario.GCU3.Race.CountdownRaceMode countdown
            && countdown.TryGetFirstModuleOfType(out Drasario.GCU3.Race.CountdownRaceModeModule module)
            ? $", countdown {(countdown.HasWinRaceMode() ? "won" : "lost")}, {module.CurrentTime:0.0} s left of {module.TargetTime:0} s"
            : race is Drasario.GCU3.Race.GentleRunRaceMode gentle && gentle.TryGetFirstModuleOfType(out Drasario.GCU3.RaceMode.GentleRunRaceModeModule run)
            ? $", gentle run {(gentle.HasWinRaceMode() ? "won" : "lost")}, timer {run.CurrentTimer:0.0} s" : string.Empty;

        /// <summary>Each racer's lap, progress and speed as the race starts (on the grid, after a retry too).</summary>
        private static string Grid(RaceMode race)
        {
            var text = new System.Text.StringBuilder(", on the grid:");
            for (int i = 0; i < race.RacersManagementModule.RacersCount; i++)
            {
                IRacer racer = race.RacersManagementModule.GetRacerAtIndex(i);
                if (racer?.VehicleActor is VehicleActor car)
                    text.Append($" racer {racer.Id} lap {racer.Progression?.CurrentLap} progress {Progress(car):0.000} {car.DataModule?.Speed.ToUnit(Drasario.Core.SpeedUnit.KMH):0.0} km/h;");
            }
            return text.ToString().TrimEnd(';');
        }

        /// <summary>The car's normalized distance along the racing line, as its racing line analysis gives it.</summary>
        private static float Progress(VehicleActor car)
        {
            Drasario.Vehicle.Dynamics dynamics = car.DynamicsModule?.Dynamics;
            World world = dynamics != null ? Drasario.Vehicle.Dynamics.GetDynamicsWorld(dynamics) : null;
            if (world == null) return float.NaN;
            Entity entity = Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(dynamics);
            return world.EntityManager.HasComponent<RacingLineNormalizedTraveledDistance>(entity)
                ? world.EntityManager.GetComponentData<RacingLineNormalizedTraveledDistance>(entity).normalizedDistance : float.NaN;
        }

        private static void Print(string kind, RacerLapData data) =>
            Console.WriteLine($"race at frame {Time.frameCount}: {kind} of racer {data.racer?.Id} ({data.racer?.VehicleActor?.name}): lap {data.lapNumber}, marker {data.markerIndex}, " +
                $"lap time {data.lapTime:0.00} s, total {data.totalTime:0.00} s");
    }
}
