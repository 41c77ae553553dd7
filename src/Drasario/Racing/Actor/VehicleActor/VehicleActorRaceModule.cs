/*
 * Connects a vehicle actor to the current race mode. When the module is attached it subscribes to
 * the race mode's start, finish and restart events. When the race starts it registers with the
 * dynamics world's checkpoint event system, so checkpoint crossings are raised again as
 * race-marker events. Initialize caches the dynamics and places the vehicle, and OnRaceStarted
 * reads that cached dynamics, so Initialize must run first or no checkpoint registration happens.
 * StopRace undoes the registration, while OnModuleDetached and Delete undo the race-mode
 * subscriptions.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Markers;
using Drasario.RacingLine;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle;
using static Drasario.Racing.RacingTags;
using Unity.Entities;

namespace Drasario
{
	namespace Racing.Actor.VehicleActor
	{
		public class VehicleActorRaceModule : global::Drasario.Racing.Actor.VehicleActor.IVehicleActorRaceModule
		{
			private global::Drasario.Racing.Actor.VehicleActor.VehicleActor _vehicleActor;
			
			// Used in this module only
			private bool _useFrontPosition;
			/// <summary>
			/// Cached by Initialize. It stays null when the actor has no dynamics module, and then
			/// checkpoint registration and unregistration are both skipped.
			/// </summary>
			private global::Drasario.Vehicle.Dynamics _dynamics;
			private RaceMode _raceMode;
			
			public override bool IsRacing
			{
				get { return _isRacing; }
			}

			public override bool IsScoreSet
			{
				get { return false; }
			}

			private bool _isRacing;
			private IRaceMarker[] _raceCheckpointSequence;

			/// <summary>
			/// A single instance is overwritten on every crossing, so a listener that keeps a
			/// reference will see the data of later crossings.
			/// </summary>
			private RaceMarkerCrossedEventArgs _raceMarkerCrossedEventArgs = new RaceMarkerCrossedEventArgs();

			public VehicleActorRaceModule(global::Drasario.Racing.Actor.VehicleActor.VehicleActor vehicleActor, bool useFrontPosition)
			{
				_vehicleActor = vehicleActor;
				_useFrontPosition = useFrontPosition;
			}

			/// <summary>
			/// The race mode is fetched again from the GameModeManager instead of using the cached
			/// field, and only when a manager instance exists. Removing a handler that was never
			/// added is a no-op for C# events, so this is harmless if OnModuleDetached already
			/// unsubscribed.
			/// </summary>
			public override void Delete()
			{
				base.Delete();

				_vehicleActor = null;
				_dynamics = null;
				
				if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.HasInstance)
				{
					_raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;
					if (_raceMode != null)
					{
						_raceMode.RaceStarted -= OnRaceStarted;
						_raceMode.RaceFinished -= OnRaceFinished;
						_raceMode.RestartRace -= OnRaceRestarted;
						_raceMode = null;
					}
				}

				_raceCheckpointSequence = null;
				_raceMarkerCrossedEventArgs?.Destroy();
				_raceMarkerCrossedEventArgs = null;
			}

			/// <summary>
			/// Placement passes the actor's own transform to the dynamics module with the velocity
			/// flag set to true, together with the front-position choice given at construction.
			/// </summary>
			public override void Initialize()
			{
				_dynamics = _vehicleActor.DynamicsModule != null ? _vehicleActor.DynamicsModule.Dynamics : null;

				IDrasarioLogger.Log<RaceVehiclesPlacementTag>($"Placing vehicleActor { _vehicleActor.gameObject.name}.");

				if (_vehicleActor.DynamicsModule != null)
				{
					_vehicleActor.DynamicsModule.SetTransformWithVelocity(_vehicleActor.transform, true, _useFrontPosition);
				}
			}

			public override void Deactivate()
			{
			}

			public override void Activate()
			{
			}
			
			public override void StartRaceMode()
			{
				base.StartRaceMode();
			}
			
			/// <summary>
			/// OnCheckpointCrossed is registered against the racing-line analysis entity of the
			/// cached dynamics. Without dynamics the actor is still marked as racing, but it
			/// receives no crossings.
			/// </summary>
			public override void OnRaceStarted()
			{
				if(_dynamics != null)
				{
					CheckpointEventsSystem system = global::Drasario.Vehicle.Dynamics.GetDynamicsWorld(_dynamics).GetExistingSystemManaged<CheckpointEventsSystem>();
					system.RegisterToCheckpointCrossedEvent(global::Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(_dynamics), OnCheckpointCrossed);
				}

				_isRacing = true;
				base.OnRaceStarted();
			}
			
			public override void StopRace()
			{
				// Unregistering is guarded by _isRacing, so calling StopRace without a prior start
				// never touches the checkpoint system. A null dynamics world is also tolerated.
				if(_isRacing && _dynamics != null)
				{
					World world = global::Drasario.Vehicle.Dynamics.GetDynamicsWorld(_dynamics);
					if(world != null)
					{
						CheckpointEventsSystem system = world.GetExistingSystemManaged<CheckpointEventsSystem>();
						system.UnregisterToCheckpointCrossedEvent(global::Drasario.Vehicle.Dynamics.GetRacingLineAnalysisEntity(_dynamics), OnCheckpointCrossed);
					}
				}
				
				_isRacing = false;
			}

			public override void OnRaceFinished(bool playerGaveUp, float raceTime)
			{
				base.OnRaceFinished(playerGaveUp, raceTime);
				SetFinalScore(raceTime);
			}

			public override bool TryBackOnTrack(float initialLongitudinalVelocity)
			{
				return _vehicleActor.DynamicsModule != null && _vehicleActor.DynamicsModule.TryBackOnTrack(initialLongitudinalVelocity);
			}
			
			public void SetFinalScore(float finalTime)
			{ }

			public override void SetCheckpointSequence(IRaceMarker[] checkpointSequence, Checkpoint[] checkpoints, int raceLapCount)
			{
				_raceCheckpointSequence = checkpointSequence;
			}

			private void OnCheckpointCrossed(CheckpointCrossedEventData checkpointCrossedEventData)
			{
				// The shared args are refreshed first so both events below carry this crossing. On
				// a finishing crossing the end-marker event fires before the general marker event,
				// so listeners of both get two calls in that order.
				_raceMarkerCrossedEventArgs.Set(checkpointCrossedEventData, _raceCheckpointSequence);

				if (checkpointCrossedEventData.isRaceFinished)
				{
					SetFinalScore(checkpointCrossedEventData.elapsedTime);
					
					FireRaceEndMarkerCrossedEvent(this, _raceMarkerCrossedEventArgs);
				}

				FireRaceMarkerCrossedEvent(this, _raceMarkerCrossedEventArgs);
			}

			public override void OnModuleAttached()
			{
				base.OnModuleAttached();
				if (BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance != null)
				{
					// Subscriptions happen only when the current game mode is a RaceMode. Under
					// any other mode no race events reach this module.
					_raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as RaceMode;
					if (_raceMode != null)
					{
						_raceMode.RaceStarted += OnRaceStarted;
						_raceMode.RaceFinished += OnRaceFinished;
						_raceMode.RestartRace += OnRaceRestarted;
					}
				}
			}

			public override void OnModuleDetached()
			{
				base.OnModuleDetached();
				if (_raceMode != null)
				{
					_raceMode.RaceStarted -= OnRaceStarted;
					_raceMode.RaceFinished -= OnRaceFinished;
					_raceMode.RestartRace -= OnRaceRestarted;
					_raceMode = null;
				}
			}

			protected override void OnRaceFinished(float heroFrameCount, RaceMode raceMode)
			{
			}
		}
	}
}
