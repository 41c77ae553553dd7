/*
 * Runs one play session as a MonoBehaviour that moves through None, PreStart, Active, Stopped and
 * PostStop as a caller invokes PreStartGameMode, StartGameMode, StopGameMode and PostStopGameMode
 * in that order. Pre-start builds the module container and optional state machine, and post-stop
 * or destruction deletes them. Unity update calls, and pause and resume from the pause manager,
 * are forwarded to the modules, with updates also going to the state machine. Runtime data given
 * at pre-start supplies Data and ModeSettings until post-stop, and each real state change raises
 * GameModeStateChanged.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Audio;
using System;
using Drasario.Core.FiniteStateMachine;
using Logger = Drasario.Common.Logger;

namespace Drasario.Core.Game
{
	/// <summary>
	/// A GameMode is the equivalent of a Level when playing a game.
	/// </summary>
	public abstract class IGameMode : MonoBehaviour, IPausable
	{
		#region Inspector

		[Header("Prefabs")]
		[SerializeField]
		private Transform	_uiRoot = null;
		[SerializeField]
		private Transform	_gameObjectRoot = null;

		[Header("Music")]
		[SerializeField]
		private Drasario.Core.Audio.MusicPlaylist	_gameModePlaylist = new Drasario.Core.Audio.MusicPlaylist();

		#endregion Inspector

		/// <summary>
		/// The music the music manager plays while this mode runs.
		/// </summary>
		public Drasario.Core.Audio.MusicPlaylist GameModePlaylist => _gameModePlaylist;

		#region Internal

		public enum State
		{
			None = 0,
			PreStart,
			Active,
			Stopped,
			PostStop,
		}
		private State					_currentState = State.None;

		private bool					_gamePaused = false;

		#endregion Internal

		#region Events

		private Action<State>			_gameModeStateChanged = null;
		/// <summary>
		/// Removing before adding keeps a handler from being subscribed twice, so adding the same
		/// delegate twice still invokes it once per change.
		/// </summary>
		public event Action<State>		GameModeStateChanged
		{
			add
			{
				_gameModeStateChanged -= value;
				_gameModeStateChanged += value;
			}
			remove
			{
				_gameModeStateChanged -= value;
			}	
		}

		#endregion

		#region Public Properties

		public State CurrentState
		{ 
			get { return _currentState; }
			// Raises the event only when the value differs; assigning Active while already Active
			// notifies nobody.
			private set
			{
				if (_currentState != value)
				{
					_currentState = value;

					if (_gameModeStateChanged != null)
					{
						_gameModeStateChanged(_currentState);
					}
				}
			}
		}

		public Transform UIRoot { get { return _uiRoot; } }
		public Transform GameObjectRoot { get { return _gameObjectRoot; } }

		public bool IsGamePaused { get { return _gamePaused; } }

		public virtual bool IsPausable { get { return true; } }
		public virtual bool CanRestart { get { return true; } }

		public GameModeRuntimeData RuntimeData { get { return _runtimeData; } }

		public IGameModeData Data
		{
			get { return _data; }
			protected set { _data = value; }
		}
		
		public IGameModeSettings ModeSettings
		{
			get { return _settings; }
			protected set { _settings = value; }
		}

		public GameModeModulesContainer ModulesContainer { get { return _modulesContainer; } }
		public FiniteStateMachine.FiniteStateMachine FiniteStateMachine { get { return _finiteStateMachine; } }

		#endregion Public Properties

		#region Unity Functions

		/// <summary>
		/// Finishes whatever stop steps remain: stopping an Active mode sets Stopped, so the next
		/// check also runs post-stop. The null-guarded deletes afterwards only matter when
		/// post-stop never ran, such as a mode destroyed during PreStart.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if (CurrentState == State.Active)
			{
				StopGameMode();
			}

			if (CurrentState == State.Stopped)
			{
				PostStopGameMode();
			}

			DeleteModules();
			DeleteFSM();
			_gameModeStateChanged = null;
		}

		protected void OnDisable()
		{

		}

		protected void OnEnable()
		{

		}

		protected void Awake()
		{

		}

		protected void Start()
		{
			
		}

		/// <summary>
		/// Modules tick before the state machine each frame; FixedUpdate has no state-machine step.
		/// </summary>
		protected virtual void Update()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.Update(Time.deltaTime);
			}

			if(_finiteStateMachine != null)
			{
				_finiteStateMachine.OnUpdate(Time.deltaTime);
			}
		}

		protected virtual void FixedUpdate()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.FixedUpdate(Time.fixedDeltaTime);
			}
		}

		protected virtual void LateUpdate()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.LateUpdate(Time.deltaTime);
			}

			if (_finiteStateMachine != null)
			{
				_finiteStateMachine.OnLateUpdate(Time.deltaTime);
			}
		}

		#endregion

		#region Public Functions

		/// <summary>
		/// Runtime data is set first so pre-start hooks and modules can read Data and ModeSettings.
		/// Because the queue is passed by ref, Done is subscribed on whatever instance remains
		/// after modules queued into or replaced it, and that instance is returned.
		/// </summary>
		public IAsyncOperationGroup PreStartGameMode(GameModeRuntimeData modeRuntimeData,
			ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			SetRuntimeData(modeRuntimeData);
			CurrentState = State.PreStart;
			OnGameModePreStart(ref gameModeRequiredOperations);
			gameModeRequiredOperations.Done += OnPreStartOperationsComplete;
			gameModeRequiredOperations.AllowSceneActivation = true;

			return gameModeRequiredOperations;
		}

		/// <summary>
		/// Acts only when the reference changes, so passing the current runtime data again leaves
		/// Data and ModeSettings as they are, including values a subclass set itself.
		/// </summary>
		private void SetRuntimeData(GameModeRuntimeData modeRuntimeData)
		{
			if (modeRuntimeData != RuntimeData)
			{
				_runtimeData = modeRuntimeData;

				if (modeRuntimeData != null)
				{
					Data = modeRuntimeData.RuntimeData;
					ModeSettings = modeRuntimeData.RuntimeSettings;
				}
				else
				{
					// Have to reset previously set objects if the runtimeData is reset
					Data = null;
					ModeSettings = null;
				}
			}
		}

		public void StartGameMode()
		{
			gameObject.SetActive(true);
			CurrentState = State.Active;
			PauseManager.Instance.RegisterPausable(this);
			// The flag is copied directly, so a mode started during a pause begins paused without
			// its modules getting OnGameModePaused.
			_gamePaused = IGameManager.Instance.IsPaused();
			OnGameModeStart();
		}

		public void StopGameMode()
		{
			CurrentState = State.Stopped;
			PauseManager.Instance.UnregisterPausable(this);
			OnGameModeStop();
		}

		public void PostStopGameMode()
		{
			CurrentState = State.PostStop;

			// Hooks run before the runtime data is cleared, so they can still read Data and
			// ModeSettings.
			OnGameModePostStop();

			SetRuntimeData(null);
			gameObject.SetActive(false);
		}

		public bool TryAddModule(IGameModeModule module)
		{
			// The container is created lazily, so a mode with no added modules skips every module
			// call.
			if (_modulesContainer == null)
			{
				_modulesContainer = new GameModeModulesContainer();
			}
			return _modulesContainer.TryAddModule(module);
		}

		public bool TryGetFirstModuleOfType<T>(out T module) where T : IGameModeModule
		{
			// Only the missing-container case logs an error; with a container, its own lookup
			// result is returned.
			if (_modulesContainer != null)
			{
				return _modulesContainer.TryGetFirstModuleOfType<T>(out module);
			}
			else
			{
				Debug.LogError("Couldn't find module of type " + typeof(T) + " in GameMode " + this);
				module = default(T);
				return false;
			}
		}

		public void OnGamePaused()
		{
			// The flag guard forwards a pause or resume to modules only once per transition,
			// however often it is called.
			if (!_gamePaused)
			{
				_gamePaused = true;
				OnGameModePaused();
			}
		}

		public void OnGameResumed()
		{
			if (_gamePaused)
			{
				_gamePaused = false;
				OnGameModeResumed();
			}
		}

		#endregion Public Functions

		#region Protected Functions

		/// <summary>
		/// Modules are built, then the state machine, before modules queue their required
		/// operations; an override that skips the base builds neither.
		/// </summary>
		protected virtual void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			BuildModules();

			AttachFiniteStateMachine();

			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModePreStart(ref gameModeRequiredOperations);
			}
		}

		protected virtual void OnPreStartOperationsComplete(IAsyncOperation operation)
		{
		}

		protected virtual void OnGameModeStart()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModeStart();
			}

			// Initialize is called here; Start is reached only through StartFiniteStateMachine.
			if (_finiteStateMachine != null)
			{
				_finiteStateMachine.Initialize();
			}
		}

		protected virtual void OnGameModeStop()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModeStop();
			}
		}

		protected virtual void OnGameModePostStop()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModePostStop();
			}

			// Modules get their post-stop call before being deleted, then the state machine is
			// stopped and deleted.
			DeleteModules();

			DeleteFSM();
		}

		protected virtual void OnGameModePaused()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModePaused();
			}
		}

		protected virtual void OnGameModeResumed()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.OnGameModeResumed();
			}
		}

		public virtual AudioMixerGroup GetMusicAudioMixerGroup()
		{
			return null;
		}

		protected virtual void BuildModules() { }

		protected virtual FiniteStateMachine.FiniteStateMachine BuildFiniteStateMachine() { return null; }

		/// <summary>
		/// Passes stateId through unchanged and does nothing when no state machine was built.
		/// </summary>
		protected void StartFiniteStateMachine(int stateId = int.MinValue)
		{
			if (_finiteStateMachine != null)
			{
				_finiteStateMachine.Start(stateId);
			}
		}

		protected void StopFiniteStateMachine()
		{
			if (_finiteStateMachine != null)
			{
				_finiteStateMachine.Stop();
			}	
		}

		protected void AttachFiniteStateMachine()
		{
			// A second attach logs an error and keeps the existing machine; a null build leaves
			// the mode without one, which every state-machine call here tolerates.
			if (_finiteStateMachine != null)
			{
				Logger.LogError(GetType().Name, "The FSM is already set");
			}
			else
			{
				FiniteStateMachine.FiniteStateMachine newFSM = BuildFiniteStateMachine();
				if (newFSM != null)
				{
					_finiteStateMachine = newFSM;
				}
			}
		}

		#endregion Protected Functions

		#region Private Functions

		private void DeleteModules()
		{
			if (_modulesContainer != null)
			{
				_modulesContainer.Delete();
				_modulesContainer = null;
			}
		}

		/// <summary>
		/// Stops the machine before deleting it, then clears the field so later null checks skip
		/// it.
		/// </summary>
		private void DeleteFSM()
		{
			if (_finiteStateMachine != null)
			{
				_finiteStateMachine.Stop();
				_finiteStateMachine.Delete();
				_finiteStateMachine = null;
			}
		}

		#endregion Private functions

		#region Private Members

		// Will be null once the GameMode is considered as stopped
		private GameModeRuntimeData _runtimeData;
		private IGameModeData _data;
		private IGameModeSettings _settings;
		private GameModeModulesContainer _modulesContainer;

		private FiniteStateMachine.FiniteStateMachine _finiteStateMachine;
		#endregion Private Members
	}
}
