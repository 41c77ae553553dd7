/*
 * Abstract game manager that owns the static registry of handled game modes, starts the default
 * game mode through GameModeManager and counts pause requests. The static constructor fills the
 * registry once: None first, then whatever the proxy adds. PauseGame and ResumeGame only change
 * the wanted pause state, and LateUpdate applies it. So pause effects and GamePausedEvent happen
 * at most once per frame, and a pause undone within the same frame has no effect.
 */
using Drasario.Common;
using Drasario.Core.Game.Player;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class IGameManager : IGenericManager<IGameManager>
	{
		private const float TIME_SCALE_CHANGE_DURATION = 0.1f;

		[SerializeField]
		private IGameSettingsContainer _gameSettingsContainer;

		private bool _canPause = true;

		private static readonly IGameManagerProxy INTERNAL_PROXY;

		/// <summary>
		/// SortedDictionary keeps its keys in enum value order, so RetrieveHandledGameModes returns
		/// the modes sorted.
		/// </summary>
		public static readonly SortedDictionary<ProjectSpecificGameMode, ProjectSpecificGameModeDetails> SPECIFIC_GAMEMODES_DETAILS;

		private int _pauseCount;

		private bool _currentPauseState;

		private bool _wantedPauseState;

		private Action _gameStartedEvent;

		private Action<bool> _gamePausedEvent;

		public abstract IBasePlayerProfile PlayerProfile { get; }

		public IGameSettingsContainer GameSettingsContainer
		{
			get
			{
				return this._gameSettingsContainer;
			}
		}

		public event Action GameStartedEvent
		{
			add
			{
				// Removing before adding keeps each handler registered at most once, so adding the
				// same handler twice changes nothing.
				this._gameStartedEvent -= value;
				this._gameStartedEvent += value;
			}
			remove
			{
				this._gameStartedEvent -= value;
			}
		}

		public event Action<bool> GamePausedEvent
		{
			add
			{
				this._gamePausedEvent -= value;
				this._gamePausedEvent += value;
			}
			remove
			{
				this._gamePausedEvent -= value;
			}
		}

		public abstract T GetGameContext<T>() where T : IGameContext;

		public static int GetHandledGameModesCount()
		{
			return IGameManager.SPECIFIC_GAMEMODES_DETAILS.Count;
		}

		public static bool HasGameMode(ProjectSpecificGameMode gameMode)
		{
			return IGameManager.SPECIFIC_GAMEMODES_DETAILS.ContainsKey(gameMode);
		}

		public static List<ProjectSpecificGameMode> RetrieveHandledGameModes()
		{
			return new List<ProjectSpecificGameMode>(IGameManager.SPECIFIC_GAMEMODES_DETAILS.Keys);
		}

		public static ProjectSpecificGameModeDetails TryGetGameModeDetails(ProjectSpecificGameMode gameMode)
		{
			if (IGameManager.SPECIFIC_GAMEMODES_DETAILS.ContainsKey(gameMode))
			{
				return IGameManager.SPECIFIC_GAMEMODES_DETAILS[gameMode];
			}
			return null;
		}

		protected override void OnDisable()
		{
			// Stops the running game mode before the base class handles disabling.
			BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.StopGameMode();
			base.OnDisable();
		}

		protected override void OnDestroy()
		{
			this._gameStartedEvent = null;
			base.OnDestroy();
		}

		static IGameManager()
		{
			IGameManager.INTERNAL_PROXY = ProxyActivator.Create<IGameManagerProxy>(typeof(IGameManager));
			IGameManager.SPECIFIC_GAMEMODES_DETAILS = new SortedDictionary<ProjectSpecificGameMode, ProjectSpecificGameModeDetails>();
			IGameManager.SPECIFIC_GAMEMODES_DETAILS.Add(ProjectSpecificGameMode.None, new ProjectSpecificGameModeDetails("None", typeof(VoidGameMode), null));
			// Without a proxy only None is handled.
			if (IGameManager.INTERNAL_PROXY != null)
			{
				// The proxy receives the dictionary after None is already in it, so it can add
				// further modes alongside None.
				IGameManager.INTERNAL_PROXY.PopulateHandledGameModes(ref IGameManager.SPECIFIC_GAMEMODES_DETAILS);
			}
		}

		protected virtual void LateUpdate()
		{
			// Only changes are applied. For example, PauseGame then ResumeGame in one frame leaves
			// wanted equal to current, and nothing fires.
			if (this._wantedPauseState != this._currentPauseState)
			{
				this.ManagePauseStateChange(this._wantedPauseState);
				this._currentPauseState = this._wantedPauseState;
			}
		}

		public async Task StartGame()
		{
			Task t = this.StartDefaultGameMode();
			await t;
			t = null;
		}

		public Task StartDefaultGameMode()
		{
			GameModeInfo gameModeInfo = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CreateDefaultStartingGameModeInfo();
			return BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.StartGameMode(gameModeInfo, null);
		}

		public bool IsPaused()
		{
			// Reads the counter directly, so it is true as soon as PauseGame runs, before
			// LateUpdate applies the pause.
			return this._pauseCount > 0;
		}

		public virtual void PauseGame()
		{
			if (!this._canPause)
			{
				IDrasarioLogger.Log<CoreTags>("Can't pause : pause is locked", null);
				return;
			}
			// Nested requests count up, so two PauseGame calls need two ResumeGame calls before
			// the wanted state clears.
			this._pauseCount++;
			if (this._pauseCount > 0 && !this._wantedPauseState)
			{
				this._wantedPauseState = true;
			}
		}

		public virtual void ResumeGame()
		{
			// Clamped at zero, so surplus ResumeGame calls are not carried against later pauses.
			this._pauseCount = Math.Max(0, this._pauseCount - 1);
			if (this._pauseCount == 0 && this._wantedPauseState)
			{
				this._wantedPauseState = false;
			}
		}

		public abstract void ScaleTime(float timeScaleChangeDuration, float timeScaleStartValue, float timeScaleEndValue);

		private void ManagePauseStateChange(bool paused)
		{
			if (!paused)
			{
				// On resume, time is scaled from 0 to 1 before listeners are told and PauseManager
				// resumes. On pause, listeners are told first, and no time scaling happens here.
				this.ScaleTime(TIME_SCALE_CHANGE_DURATION, 0f, 1f);
				if (Utils.IsActionValid<bool>(ref this._gamePausedEvent))
				{
					this._gamePausedEvent(false);
				}
				TrueSingleton<PauseManager>.Instance.ResumeGame();
				return;
			}
			if (Utils.IsActionValid<bool>(ref this._gamePausedEvent))
			{
				this._gamePausedEvent(true);
			}
			TrueSingleton<PauseManager>.Instance.PauseGame(false);
		}
	}
}
