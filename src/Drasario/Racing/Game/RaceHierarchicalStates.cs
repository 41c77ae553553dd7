/*
 * Defines the states of the race flow, each a step of a game mode state machine. Each state looks
 * up the modules it needs in its constructor through TryGetFirstModuleOfType, acts on entry and
 * clears its references in Delete. Preparation, initialization and end call their modules on entry
 * and then end at once through RequestStateEnd. The countdown ends when its module reports it is
 * done. The race state ends when a player-controlled racer reaches the end marker. The intro
 * camera and end UI states do not end themselves. The state that follows each one is set by the
 * nextStateId given to its constructor.
 */
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.Racing.UI;
using Drasario.Racing.Audio;
using Drasario.Racing.Markers;
using Drasario.Racing.Racer;
using Drasario.Racing.Catalogs;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Drasario.Racing.Game
{
	/// <summary>
	/// Adds no behaviour of its own; everything comes from the hierarchical base state.
	/// </summary>
	public class RaceCinematicIntroState : IGameModeHierarchicalFsmState
	{
		//---------------------------------------------------------------------
		#region State methods
		//---------------------------------------------------------------------

		public RaceCinematicIntroState(int stateId, IGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
		}

		#endregion
	}

	/// <summary>
	/// On entry, tells the race AI module that the race is initialized, then ends at once.
	/// </summary>
	public class RaceInitializationState : IGameModeHierarchicalFsmState
	{
		//---------------------------------------------------------------------
		#region Member Variables
		//---------------------------------------------------------------------

		private IRacersManagementModule _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction
		//---------------------------------------------------------------------

		public RaceInitializationState(int stateId, IGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			// The lookup result is ignored; the field stays null when no module is found.
			gameMode.TryGetFirstModuleOfType(out _racersManagementModule);
		}

		public override void Delete()
		{
			base.Delete();
			_racersManagementModule = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region Overridden methods
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();

			// Initialize some state
			if (GameMode.TryGetFirstModuleOfType(out IRaceAiManagementModule raceAiManagementModule))
			{
				// Skipped when the game mode has no AI management module, and the state still
				// ends.
				raceAiManagementModule.OnRaceInitialized();
			}

			// The state ends during its own entry, so it is active for no frame.
			RequestStateEnd();
		}

		#endregion
	}

	/// <summary>
	/// Starts the intro camera and warms up graphics on entry. OnEnterState has no RequestStateEnd,
	/// so this state ends in some other way.
	/// </summary>
	public class RaceIntroCameraState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		IRaceIntroCameraModule _raceIntroCameraModule;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public RaceIntroCameraState(int stateId, IGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			// The field stays null if the game mode has no intro camera module.
			gameMode.TryGetFirstModuleOfType(out _raceIntroCameraModule);
		}

		public override void Delete()
		{
			base.Delete();
			_raceIntroCameraModule = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region IGameModeFsmState Overrides
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();

			_raceIntroCameraModule.StartIntro();

			// Warm up graphics for when the intro cinematic is finished
			if (GameMode != null && GameMode.TryGetFirstModuleOfType(out IRaceGraphicsModule raceGraphicsModule))
			{
				// Passes true, while the preparation and race states pass false to the same call.
				raceGraphicsModule.WarmUpGraphics(true);
			}
		}

		#endregion
	}

	/// <summary>
	/// Runs the countdown module: starts it on entry, advances it in late update, hides it on exit
	/// and forwards pause and resume of the state machine.
	/// </summary>
	public class RaceCountdownState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		private RaceCountDownModule _countDownModule;

		#endregion

		//---------------------------------------------------------------------
		#region System overrides
		//---------------------------------------------------------------------

		public override bool HasLateUpdate => true;

		#endregion

		//---------------------------------------------------------------------
		#region Constructions/Destruction/Init
		//---------------------------------------------------------------------

		public RaceCountdownState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			gameMode.TryGetFirstModuleOfType(out _countDownModule);
		}

		public override void Delete()
		{
			_countDownModule = null;
			base.Delete();
		}

		#endregion

		//---------------------------------------------------------------------
		#region State overrides
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();
			// The countdown starts after the base entry logic has run.
			_countDownModule.StartCountDown();
		}

		public override void OnExitState()
		{
			base.OnExitState();
			// Runs however the state is left, so the countdown is hidden both after it completes
			// and when the state is left early.
			_countDownModule.HideCountdown();
		}

		public override void OnLateUpdate(float deltaTime)
		{
			base.OnLateUpdate(deltaTime);
			// UpdateCountDown returns true once the countdown is over, and the state then asks to
			// end; until then it keeps running each late update.
			if (_countDownModule.UpdateCountDown())
			{
				RequestStateEnd();
			}
		}

		public override void OnFsmPaused()
		{
			base.OnFsmPaused();
			// Pausing the state machine also pauses the countdown, so it does not advance while
			// paused.
			_countDownModule.Pause();
		}

		public override void OnFsmResumed()
		{
			base.OnFsmResumed();
			_countDownModule.Resume();
		}

		#endregion
	}

	/// <summary>
	/// Finishes the race on entry and ends at once; its racers management module is exposed through
	/// a property.
	/// </summary>
	public class RaceEndState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		private IRacersManagementModule _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Properties
		//---------------------------------------------------------------------

		public IRacersManagementModule RacersManagementModule => _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Contruction/Destruction
		//---------------------------------------------------------------------

		public RaceEndState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			if (!gameMode.TryGetFirstModuleOfType(out _racersManagementModule))
			{
				// Only logged; the state is still created with a null module.
				Drasario.Common.Logger.LogError(GetType().Name, "The Racemode should have a IRacersManagementModule");
			}
		}

		public override void Delete()
		{
			base.Delete();
			_racersManagementModule = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region IGameModeFsmState methods
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();

			// Finish the race
			(GameMode as RaceMode).FinishRace(false);

			// The race is finished before the state ends, so the next state sees a finished race.
			RequestStateEnd();
		}

		//---------------------------------------------------------------------
		#endregion
	}

	/// <summary>
	/// Shows the race end UI on entry and hides it on exit. When the UI prefab has no instance yet,
	/// the state subscribes to the module's PrefabInstantiated event and asks the module to load
	/// it, then shows the UI once it is created.
	/// </summary>
	public class RaceEndUIState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		private RaceEndUIModule _raceEndUIModule;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public RaceEndUIState(int stateId, IGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			// Only logged; OnEnterState and OnExitState call the module without a null check.
			if (!gameMode.TryGetFirstModuleOfType(out _raceEndUIModule))
			{
				Drasario.Common.Logger.LogError(GetType().Name, "The game mode should have a IRaceEndUIModule");
			}
		}

		public override void Delete()
		{
			base.Delete();
			if (_raceEndUIModule != null)
			{
				// Removes the subscription in case the state is deleted before the prefab was
				// instantiated.
				_raceEndUIModule.PrefabInstantiated -= RaceEndUICreated;
				_raceEndUIModule = null;
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region IGameModeFsmState Overrides
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();

			// Hudmodule and RaceEnd UI asset bundles must be loaded here
			if (_raceEndUIModule.TryGetPrefabInstance(out IRaceEndUI controller))
			{
				// The UI already exists, so it is shown right away with no loading.
				ShowRaceEndUI(controller);
			}
			else
			{
				// The subscription is made before TryLoadPrefab, so an instance created during
				// that call still reaches RaceEndUICreated.
				_raceEndUIModule.PrefabInstantiated += RaceEndUICreated;
				AsyncOperationHandle<UnityEngine.GameObject> loadHandle = default;
				// The handle is passed out for the module to fill.
				_raceEndUIModule.TryLoadPrefab(out loadHandle, true);
			}
		}

		public override void OnExitState()
		{
			base.OnExitState();

			// When the UI was never instantiated, nothing is hidden.
			if (_raceEndUIModule.TryGetPrefabInstance(out IRaceEndUI controller))
			{
				HideRaceEndUI(controller);
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region Protected/Private methods
		//---------------------------------------------------------------------

		private void RaceEndUICreated(IRaceEndUI raceEndUI)
		{
			// Unsubscribes on the first call, so a later instantiation does not show the UI again
			// from this state.
			_raceEndUIModule.PrefabInstantiated -= RaceEndUICreated;
			ShowRaceEndUI(raceEndUI);
		}

		private void ShowRaceEndUI(IRaceEndUI raceEndUI)
		{
			raceEndUI.Show();
		}

		private void HideRaceEndUI(IRaceEndUI raceEndUI)
		{
			raceEndUI.Hide();
		}

		#endregion
	}

	/// <summary>
	/// Hierarchical state with late updates enabled and no logic of its own.
	/// </summary>
	public class RaceLoopState : IGameModeHierarchicalFsmState
	{
		//---------------------------------------------------------------------
		#region System overrides
		//---------------------------------------------------------------------

		public override bool HasLateUpdate => true;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public RaceLoopState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
		}

		#endregion
	}

	/// <summary>
	/// Prepares the racers, warms up graphics and reports to the race mode that the race is
	/// prepared, all on entry, then ends at once.
	/// </summary>
	public class RacePreparationState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member Variables
		//---------------------------------------------------------------------

		private IRacersManagementModule _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction
		//---------------------------------------------------------------------

		public RacePreparationState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			gameMode.TryGetFirstModuleOfType(out _racersManagementModule);
		}

		public override void Delete()
		{
			base.Delete();
			_racersManagementModule = null;
		}

		#endregion

		//---------------------------------------------------------------------
		#region Overridden methods
		//---------------------------------------------------------------------

		public override void OnEnterState()
		{
			base.OnEnterState();

			// Racers are prepared before the graphics warm-up and before OnRacePrepared is raised.
			_racersManagementModule.PrepareRacersForRace();

			// Warm up graphics for when the intro cinematic is finished
			if (GameMode.TryGetFirstModuleOfType(out IRaceGraphicsModule raceGraphicsModule))
			{
				raceGraphicsModule.WarmUpGraphics(false);
			}

			(GameMode as RaceMode).OnRacePrepared();

			// Ends during its own entry, right after the race mode has been told the race is
			// prepared.
			RequestStateEnd();
		}

		#endregion
	}

	/// <summary>
	/// Hierarchical state with late updates enabled and no logic of its own.
	/// </summary>
	public class RaceStartState : IGameModeHierarchicalFsmState
	{
		#region System overrides
		//---------------------------------------------------------------------

		public override bool HasLateUpdate => true;

		#endregion

		//---------------------------------------------------------------------
		#region Construction/Destruction/Init
		//---------------------------------------------------------------------

		public RaceStartState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
		}

		#endregion
	}

	/// <summary>
	/// Starts the race on entry and ends once a player-controlled racer reports an end marker.
	/// Initialize fetches the race from the race mode data and registers handlers for new laps and
	/// passed checkpoints; Delete unregisters them.
	/// </summary>
	public class RaceState : IGameModeFsmState
	{
		//---------------------------------------------------------------------
		#region Member variables
		//---------------------------------------------------------------------

		private IRace _race;
		private IRacersManagementModule _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Properties
		//---------------------------------------------------------------------

		public IRacersManagementModule RacersManagementModule => _racersManagementModule;

		#endregion

		//---------------------------------------------------------------------
		#region Contruction/Destruction
		//---------------------------------------------------------------------

		/// <summary>
		/// Initializes a new instance of the <see cref="RaceState"/> class.
		/// Constructor
		/// </summary>
		public RaceState(int stateId, IVehicleGameMode gameMode, int nextStateId = IGameModeFsmState.INVALID_STATE_ID) : base(stateId, gameMode, nextStateId)
		{
			gameMode.TryGetFirstModuleOfType(out _racersManagementModule);
		}

		public override void Delete()
		{
			// References are cleared before the handlers are unregistered; the handlers check
			// _race and stop on null.
			_race = null;
			_racersManagementModule = null;
			//Event unregistrations
			RacerProgression.NewLapEvent -= OnNewLap;
			// Both handlers added in Initialize are removed here, so no progression event reaches
			// a deleted state.
			RacerProgression.CheckpointEvent -= OnMarkerPassed;
			base.Delete();
		}

		#endregion

		//---------------------------------------------------------------------
		#region Overridden methods
		//---------------------------------------------------------------------

		public override void Initialize()
		{
			base.Initialize();

			// Components Initialization
			RaceModeData raceModeData = (GameMode as RaceMode).RaceModeData;
			// A null race here makes OnCheckpointPassed ignore every event.
			_race = raceModeData.Race;

			//Event registrations
			RacerProgression.NewLapEvent += OnNewLap;
			RacerProgression.CheckpointEvent += OnMarkerPassed;
		}

		public override void OnEnterState()
		{
			base.OnEnterState();

			// Start the race
			(GameMode as RaceMode).StartRace();

			// Warm up graphics for the race
			if (GameMode.TryGetFirstModuleOfType(out IRaceGraphicsModule raceGraphicsModule))
			{
				// The warm-up comes after StartRace, so the race is already running when graphics
				// are warmed up.
				raceGraphicsModule.WarmUpGraphics(false);
			}
		}

		#endregion

		//---------------------------------------------------------------------
		#region Events
		//---------------------------------------------------------------------

		private void OnMarkerPassed(RacerLapData data)
		{
			// New laps and passed markers go through the same check in OnCheckpointPassed.
			OnCheckpointPassed(data);
		}

		private void OnNewLap(RacerLapData data)
		{
			OnCheckpointPassed(data);
		}

		protected virtual void OnCheckpointPassed(RacerLapData data)
		{
			// Ends the state only while it is active and only for a player-controlled racer at an
			// end marker. An AI racer finishing, or any event while the state is inactive, changes
			// nothing.
			if (_race != null && IsActive && data.isEnd && data.racer.VehicleActor.IsControlledByPlayer)
			{
				RequestStateEnd();
			}
		}

		#endregion
	}

}
