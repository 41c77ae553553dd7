/*
 * Static lookups and small actions over the running race, each starting from the current game mode
 * held by GameModeManager. Hero, racer count and AI racers come from the mode's
 * RacersManagementModule, and track queries resolve the track from the GCU3RaceModeData race
 * through RaceModeHelpers.GetTrackFromRace. The racing-line methods reuse TryRetrieveHero to reach
 * the hero's RacingLineViewComponent, and the autopilot pair toggles AI input on the racer's ECS
 * entity through IAiManager. Most lookups report absence by null, -1, zero, an empty string or a
 * false Try result, and some also log an error. TryPrepareRaceMode picks the starter helper that
 * builds the mode data for a race.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Animation;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Racing;
using Drasario.GCU3.RaceMode;
using Drasario.Racing.Actor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Race
{
	using VehicleActor = Drasario.Racing.Actor.VehicleActor;
	using RacingLine = Drasario.RacingLine;
	public static class GCU3RaceModeHelpers
	{
		/// <summary>
		/// Returns the first RacePlayer racer from the current mode's RacersManagementModule. It
		/// returns null when there is no GameModeManager instance, no current game mode or no such
		/// module, and the racing-line methods below then do nothing.
		/// </summary>
		public static IRacer TryRetrieveHero()
		{
			if (false == GameModeManager.HasInstance)
			{
				return null;
			}

			IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;

			if (gameMode.SafeIsUnityNull())
			{
				return null;
			}

			if (false == gameMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule racersManagementModule))
			{
				return null;
			}

			return racersManagementModule.GetFirstRacer(ActorType.RacePlayer);
		}

		/// <summary>
		/// Out-parameter form of the lookup above; returns true only when a hero was found.
		/// </summary>
		public static bool TryRetrieveHero(out IRacer hero)
		{
			hero = TryRetrieveHero();
			return hero.SafeIsNotNull();
		}

		/// <summary>
		/// Returns -1 rather than 0 when the manager, game mode or racers module is missing, so
		/// callers can tell "no race" apart from an empty race.
		/// </summary>
		public static int GetRacersCount()
		{
			if (false == GameModeManager.HasInstance)
			{
				return -1;
			}

			IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;

			if (gameMode.SafeIsUnityNull())
			{
				return -1;
			}

			if (false == gameMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule racersManagementModule))
			{
				return -1;
			}

			return racersManagementModule.RacersCount;
		}

		/// <summary>
		/// Passes a new list by ref to GetAIRacers and returns it. It returns null when the
		/// manager, mode or racers module is missing, so a returned list, even an empty one, means
		/// the module was reached.
		/// </summary>
		public static List<IRacer> TryRetrieveIAs()
		{
			if (GameModeManager.Instance.SafeIsUnityNull())
			{
				return null;
			}

			IGameMode gameMode = GameModeManager.Instance.CurrentGameMode;

			if (gameMode.SafeIsUnityNull())
			{
				return null;
			}

			if (false == gameMode.TryGetFirstModuleOfType<RacersManagementModule>(out RacersManagementModule racersManagementModule))
			{
				return null;
			}

			List<IRacer> ias = new List<IRacer>();
			racersManagementModule.GetAIRacers(ref ias);

			return ias;
		}

		/// <summary>
		/// Reads the crossed distance recorded for the racer in the live ranking. A null ranking is
		/// logged and, like a racer with no distance data, yields 0.
		/// </summary>
		public static float GetRacerDistance(LiveRanking liveRanking, IRacer racer)
		{
			if (liveRanking is null)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>("GCARaceModeHelpers",
					$"GetRacerDistance : No {nameof(LiveRanking)}");

				return 0.0f;
			}

			LiveRanking.RacerDistanceData? racerDistanceData = liveRanking.GetRacerDistanceDataFromRacer(racer);

			if (false == racerDistanceData.HasValue)
			{
				return 0.0f;
			}

			return racerDistanceData.Value.crossedDistance;
		}

		/// <summary>
		/// Resolves an AI vehicle preset bank id through the VehiclePresetBankContainer registered
		/// in DatabaseManager. An invalid id, a missing container and an unknown id are each logged
		/// with their own message, and each returns false with a null bank.
		/// </summary>
		public static bool TryGetIaVehiclePresetBank(UniqueId iaVehiclePresetBankId, out Vehicle.Configuration.VehiclePresetBank vehiclePresetBank)
		{
			if (iaVehiclePresetBankId == UniqueId.Invalid)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"Can't find a vehicle preset for IA, you need to verify the race description !");

				vehiclePresetBank = null;
				return false;
			}

			VehiclePresetBankContainer vehiclePresetBankContainer = DatabaseManager.Instance.GetScriptableObject<VehiclePresetBankContainer>();

			if (vehiclePresetBankContainer.SafeIsUnityNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"Can't find the [{nameof(VehiclePresetBankContainer)}], please add it to the {nameof(DatabaseManager)} !");

				vehiclePresetBank = null;
				return false;
			}

			if (vehiclePresetBankContainer.TryGetVehiclePresetBank(iaVehiclePresetBankId, out vehiclePresetBank) == false)
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"Can't find the [{nameof(Vehicle.Configuration.VehiclePresetBank)}] for the id [{iaVehiclePresetBankId}] !");

				// Set explicitly so the out value is null on failure whatever
				// TryGetVehiclePresetBank wrote into it.
				vehiclePresetBank = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Activates AI input on the ECS entity of the racer's vehicle dynamics, and
		/// RemovePlayerAutopilot deactivates it for the same entity. The racer, its VehicleActor
		/// and the dynamics chain are dereferenced directly, so they must all exist.
		/// </summary>
		public static void SetPlayerAutopilot(IRacer racer)
		{
			IAiManager aiManager = IAiManager.Instance;
			Unity.Entities.Entity racerEntity = racer.VehicleActor.DynamicsModule.Dynamics.EntityECS;

			aiManager.ActivateAiInput(racerEntity);
		}

		public static void RemovePlayerAutopilot(IRacer racer)
		{
			IAiManager aiManager = IAiManager.Instance;
			Unity.Entities.Entity racerEntity = racer.VehicleActor.DynamicsModule.Dynamics.EntityECS;

			aiManager.DeactivateAiInput(racerEntity);
		}

		/// <summary>
		/// Estimates when the racer will reach a checkpoint if it keeps its current longitudinal
		/// speed, and returns the difference from checkpointTime in timeGap. A positive gap means
		/// the estimated arrival is earlier than checkpointTime.
		/// </summary>
		public static bool ComputeRacerEstimatedTimeGapWithCheckpointDatas(in IRacer racer,
			float checkpointTime,
			float checkpointDistanceWithRacer,
			float minSpeed,
			bool useLapTime,
			out float timeGap)
		{
			float racerSpeed = racer.VehicleActor.DynamicsModule.Dynamics.LongitudinalVelocity;

			// A speed below minSpeed or not above zero is rejected: zero would divide by zero, and
			// a very low speed would inflate distance / speed into an unusable estimate.
			if (racerSpeed < minSpeed
				|| racerSpeed <= 0.0f)
			{
				timeGap = 0.0f;
				return false;
			}

			// A non-positive distance, or one at float.MaxValue, cannot give a usable estimate, so
			// the method returns false with a zero gap.
			if (checkpointDistanceWithRacer <= 0.0f
				|| checkpointDistanceWithRacer >= float.MaxValue)
			{
				timeGap = 0.0f;
				return false;
			}

			float racerTime;
			// useLapTime chooses whether the racer's time counts from the lap start or from the
			// race start; checkpointTime must be measured from the same reference.
			if (useLapTime)
			{
				racerTime = racer.Progression.LapTimeInSeconds;
			}
			else
			{
				racerTime = racer.Progression.TotalTimeInSeconds;
			}

			// Example: a racer time of 30 s, 100 distance units left and a speed of 20 per second
			// give 30 + 5 = 35 s, so a checkpointTime of 40 yields a gap of 40 - 35 = 5.
			float estimatedRacerTimeGapWithCheckpoint = racerTime + (checkpointDistanceWithRacer / racerSpeed);

			timeGap = checkpointTime - estimatedRacerTimeGapWithCheckpoint;

			return true;
		}
		public static bool TryGetCheckpointsCount(out int checkpointsCount)
		{
			// Returns false when the current mode's data is not a GCU3RaceModeData; the manager
			// instance and its current game mode are dereferenced without a check.
			GCU3RaceModeData raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				checkpointsCount = 0;
				return false;
			}

			IRace race = raceModeData.Race;
			ITrack raceTrack = RaceModeHelpers.GetTrackFromRace(race);

			// Point-to-point races count one marker fewer than the track has, so 5 markers give 4
			// checkpoints. Looping races count every marker on every lap, so 5 markers over 3 laps
			// give 15.
			if (false == race.IsLooping)
			{
				checkpointsCount = raceTrack.RaceMarkers.Count - 1;
			}
			else
			{
				checkpointsCount = raceTrack.RaceMarkers.Count * race.LapCount;
			}

			return true;
		}

		/// <summary>
		/// Returns the track's first race marker, or null when the mode data is not
		/// GCU3RaceModeData; the track must have at least one marker or the index fails.
		/// </summary>
		public static RaceMarkerData GetStartRaceMarker()
		{
			GCU3RaceModeData raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				return null;
			}

			return RaceModeHelpers.GetTrackFromRace(raceModeData.Race).RaceMarkers[0];
		}

		/// <summary>
		/// The three racing-line methods share one guard: the hero, its view and a
		/// RacingLineViewComponent must all exist, otherwise the call does nothing and reports
		/// nothing.
		/// </summary>
		public static void SetRacingLineVisible(bool enable)
		{
			IRacer hero = TryRetrieveHero();

			if (hero.SafeIsNotNull() &&
				hero.View.SafeIsNotNull() &&
				hero.View.TryGetFirstComponent(out Drasario.Racing.RacingLine.RacingLineViewComponent racingLineViewComponent))
			{
				racingLineViewComponent.EnableRacingLine(enable);
			}
		}

		/// <summary>
		/// Passes obj to AddVisibilityPreventer; undoing it takes a later
		/// RemoveRacingLineVisibilityPreventer call with the same object.
		/// </summary>
		public static void AddRacingLineVisibilityPreventer(object obj)
		{
			IRacer hero = TryRetrieveHero();

			if (hero.SafeIsNotNull() &&
				hero.View.SafeIsNotNull() &&
				hero.View.TryGetFirstComponent(out Drasario.Racing.RacingLine.RacingLineViewComponent racingLineViewComponent))
			{
				racingLineViewComponent.AddVisibilityPreventer(obj);
			}
		}

		public static void RemoveRacingLineVisibilityPreventer(object obj)
		{
			IRacer hero = TryRetrieveHero();

			if (hero.SafeIsNotNull() &&
				hero.View.SafeIsNotNull() &&
				hero.View.TryGetFirstComponent(out Drasario.Racing.RacingLine.RacingLineViewComponent racingLineViewComponent))
			{
				racingLineViewComponent.RemoveVisibilityPreventer(obj);
			}
		}

		/// <summary>
		/// Succeeds only when the current mode implements IGCU3RaceMode and has a
		/// GCU3RacingLineManagementModule; the container is whatever that module returns.
		/// </summary>
		public  static bool TryGetCurrentRacingLineDataContainer(out Drasario.RacingLine.DOTS.RacingLineDataContainer racingLineDataContainer)
		{
			if (false == BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode is IGCU3RaceMode gcaRaceMode)
			{
				racingLineDataContainer = null;
				return false;
			}

			if (false == gcaRaceMode.TryGetFirstModuleOfType<GCU3RacingLineManagementModule>(out GCU3RacingLineManagementModule racingLineManagementModule))
			{
				racingLineDataContainer = null;
				return false;
			}

			racingLineDataContainer = racingLineManagementModule.GetRacingLineDataContainer();
			return true;
		}

		/// <summary>
		/// Returns the number of race markers on one lap of the given mode's track, or logs and
		/// returns -1 when the mode or its RaceModeData is missing.
		/// </summary>
		public static int GetLapCheckpointCount(Drasario.Racing.Game.RaceMode raceMode)
		{
			if (raceMode.SafeIsUnityNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>("Not a RaceMode");
				return -1;
			}

			RaceModeData raceModeData = raceMode.RaceModeData;
			if (raceModeData.SafeIsNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>("No RaceModeData");
				return -1;
			}

			IRace race = raceModeData.Race;

			ITrack raceTrack = RaceModeHelpers.GetTrackFromRace(race);
			return raceTrack.RaceMarkers.Count;
		}

		/// <summary>
		/// Dispatches on the setup's game mode to the matching starter helper, which fills both out
		/// values. A mode outside Countdown, Classic, Duel, TimeAttack, GentleRun and FreeRoaming
		/// is logged and returns false with null outputs.
		/// </summary>
		public static bool TryPrepareRaceMode(in GCU3Race race, in List<Vehicle.GCU3VehicleSaveData> vehicles, in IPostRaceHandler postRaceHandler,
			out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo)
		{
			ProjectSpecificGameMode gameMode = race.RaceModeSetup.GameMode;

			if (gameMode == GCU3SpecificGameModes.Countdown)
			{
				CountdownStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}
			else if (gameMode == GCU3SpecificGameModes.Classic)
			{
				ClassicStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}
			else if (gameMode == GCU3SpecificGameModes.Duel)
			{
				DuelStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}
			else if (gameMode == GCU3SpecificGameModes.TimeAttack)
			{
				RaceMode.TimeAttackStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}
			else if (gameMode == GCU3SpecificGameModes.GentleRun)
			{
				GentleRunStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}
			else if (gameMode == GCU3SpecificGameModes.FreeRoaming)
			{
				FreeRoamingStarterHelper.PrepareRaceMode(race, vehicles, postRaceHandler, out raceModeData, out gameModeInfo);
				return true;
			}

			IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers), $"Unknow RaceMode {gameMode}");
			raceModeData = null;
			gameModeInfo = null;
			return false;
		}

		/// <summary>
		/// Looks up the mode's entry in the GCU3RaceModeUISettings asset and returns its
		/// localized-name identifier. With no entry it returns string.Empty and false.
		/// </summary>
		public static bool TryGetRaceModeNameLocalizedKey(in ProjectSpecificGameMode projectSpecificGameMode, out string nameLocalizedKey)
		{

			GameModes.Common.GCU3RaceModeUISettings raceModeUISettings = DatabaseManager.Instance.GetScriptableObject<GameModes.Common.GCU3RaceModeUISettings>();

			if (raceModeUISettings.TryGetSettings(projectSpecificGameMode,
				out GameModes.Common.GCU3RaceModeUISettingsElement raceModeUIElement) == false)
			{
				nameLocalizedKey = string.Empty;
				return false;
			}

			nameLocalizedKey = raceModeUIElement.LocalizedRaceModeName.Identifier;

			return true;
		}

		/// <summary>
		/// Returns false both for a track that is not reversed and when the data or track
		/// description cannot be found, so callers cannot tell these cases apart.
		/// </summary>
		public static bool IsCurrentTrackReversed()
		{
			GCU3RaceModeData raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				return false;
			}

			// The as-cast yields null when the ITrack is not a TrackDescription, and that case is
			// treated the same as a missing track.
			Catalogs.TrackDescription currentTrack = (RaceModeHelpers.GetTrackFromRace(raceModeData.Race) as Catalogs.TrackDescription);
			if (currentTrack.SafeIsNull())
			{
				return false;
			}

			return currentTrack.IsReversedTrack;
		}

		/// <summary>
		/// Returns the current track's localized-name identifier, or logs and returns string.Empty
		/// when either lookup fails.
		/// </summary>
		public static string GetCurrentTrackNameIdentifier()
		{
			GCU3RaceModeData raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"Can't find the current {nameof(GCU3RaceModeData)} !");

				return string.Empty;
			}

			Catalogs.TrackDescription currentTrack = (RaceModeHelpers.GetTrackFromRace(raceModeData.Race) as Catalogs.TrackDescription);
			if (currentTrack.SafeIsNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"Can't find the current track !");

				return string.Empty;
			}

			return currentTrack.LocalizedName.Identifier;
		}

		/// <summary>
		/// A failure is logged here, so callers need not log it again.
		/// </summary>
		public static bool TryGetGCU3RaceModeData(out GCU3RaceModeData raceModeData)
		{
			raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"There is no {nameof(GCU3RaceModeData)} !");

				raceModeData = null;
				return false;
			}

			return true;
		}

		/// <summary>
		/// Assumes the race held in GCU3RaceModeData is a GCU3Race and reads its setup directly.
		/// </summary>
		public static bool TryGetCurrentRaceModeSetup(out Catalogs.IRaceModeSetup raceModeSetup)
		{
			GCU3RaceModeData raceModeData = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode.Data as GCU3RaceModeData);
			if (raceModeData.SafeIsNull())
			{
				IDrasarioLogger.LogError<GCU3Tags.RaceModes>(nameof(GCU3RaceModeHelpers),
					$"There is no {nameof(GCU3RaceModeData)} !");

				raceModeSetup = null;
				return false;
			}

			GCU3Race race = (raceModeData.Race as GCU3Race);
			raceModeSetup = race.RaceModeSetup;

			return true;
		}

		/// <summary>
		/// Multiplies the catalog track length by the lap count, raised to at least 1: a 2 km track
		/// with 3 laps gives 6 km, and with 0 laps gives 2 km. Returns zero meters when the current
		/// mode is not a RaceMode.
		/// </summary>
		public static Distance ComputeCurrentRaceModeApproximativeTotalRaceLength()
		{
			Drasario.Racing.Game.RaceMode raceMode = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode);

			if (raceMode.SafeIsUnityNull())
			{
				return Distance.FromMeters(0.0f);
			}

			int lapCount = Mathf.Max(1, raceMode.RaceModeSettings.LapCount);

			Catalogs.TrackDescription trackDescription = (BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<Catalogs.TracksCatalog>()
				.FindTrack(raceMode.RaceModeData.Race.TrackUID) as Catalogs.TrackDescription);

			return trackDescription.TrackLength * lapCount;
		}

		/// <summary>
		/// Follows race to track description to topology description through catalog lookups and
		/// returns null if either step fails. GetTrackCountry and IsHighwayTrack turn that null
		/// into UniqueId.Invalid and false.
		/// </summary>
		public static Catalogs.TopologyDescription GetRaceTopology(IRace race)
		{
			if (race.TrackUID.TryRetrieveDescription(out Catalogs.TrackDescription track))
			{
				if (track.Topology.TryRetrieveDescription(out Catalogs.TopologyDescription topology))
				{
					return topology;
				}
			}

			return null;
		}

		public static UniqueId GetTrackCountry(IRace race)
		{
			return GetRaceTopology(race)?.CountryUniqueId ?? UniqueId.Invalid;
		}

		public	static bool IsHighwayTrack(IRace race)
		{
			return GetRaceTopology(race)?.IsHighway ?? false;
		}

		/// <summary>
		/// Searches the current RaceMode's state machine for the first state of type t_state,
		/// passing recursive on to the search. Returns default, which is null for reference types,
		/// when there is no RaceMode or no matching state.
		/// </summary>
		public static t_state TryGetFirstState<t_state>(bool recursive = false) where t_state : Core.FiniteStateMachine.IFSMState
		{
			Drasario.Racing.Game.RaceMode raceMode = (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode);

			if (raceMode.SafeIsUnityNull())
			{
				return default(t_state);
			}

			if (false == raceMode.FiniteStateMachine.TryGetFirstState(out t_state state, recursive))
			{
				return default(t_state);
			}

			return state;
		}
	}
}
