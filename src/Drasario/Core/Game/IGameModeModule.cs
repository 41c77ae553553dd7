/*
 * Base for game mode modules, which receive the mode's lifecycle, pause and per-frame calls and
 * pass each on to an optional container of submodules, so modules form a tree under the mode.
 * Pre-start runs Initialize before the submodules' pre-start. Delete releases the mode reference,
 * deletes submodules recursively and drops enable listeners.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class IGameModeModule : IDeletable
	{
		#region Properties

		protected IGameMode GameMode { get { return _gameMode; } }
		protected GameModeModulesContainer SubModulesContainer { get { return _subModulesContainer; } }

		public virtual bool HasUpdate { get { return false; } }
		public virtual bool HasFixedUpdate { get { return false; } }
		public virtual bool HasLateUpdate { get { return false; } }

		public bool IsEnabled
		{
			get { return _isEnabled; }
			// Every assignment runs OnModuleEnabled and the event, even when the value is
			// unchanged; setting true on an enabled module still notifies.
			set
			{
				_isEnabled = value;

				OnModuleEnabled(_isEnabled);

				_moduleEnabledEvent?.Invoke(_isEnabled);
			}
		}

		#endregion

		#region Constructors

		public IGameModeModule(IGameMode gameMode)
		{
			_gameMode = gameMode;
		}

		#endregion Constructors

		#region Events

		/// <summary>
		/// Remove-then-add keeps at most one subscription per delegate.
		/// </summary>
		public event Action<bool> ModuleEnabled
		{
			add
			{
				_moduleEnabledEvent -= value;
				_moduleEnabledEvent += value;
			}
			remove
			{
				_moduleEnabledEvent -= value;
			}
		}

		#endregion

		#region Public Functions

		public virtual void Delete()
		{
			_gameMode = null;
			if (_subModulesContainer != null)
			{
				_subModulesContainer.Delete();
				_subModulesContainer = null;
			}

			_moduleEnabledEvent = null;
		}

		/// <summary>
		/// The base only forwards to submodules, so an override that skips the base stops its
		/// submodules from updating.
		/// </summary>
		public virtual void Update(float deltaTime)
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.Update(deltaTime);
			}
		}

		public virtual void FixedUpdate(float fixedDeltaTime)
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.FixedUpdate(fixedDeltaTime);
			}
		}

		public virtual void LateUpdate(float deltaTime)
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.LateUpdate(deltaTime);
			}
		}

		/// <summary>
		/// Initialize runs before submodules are pre-started, so a module sets itself up ahead of
		/// its children.
		/// </summary>
		public virtual void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			Initialize();

			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModePreStart(ref gameModeRequiredOperations);
			}
		}

		public virtual void OnGameModeStart()
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModeStart();
			}
		}

		public virtual void OnGameModeStop()
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModeStop();
			}
		}

		public virtual void OnGameModePostStop()
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModePostStop();
			}
		}

		public virtual void OnGameModePaused()
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModePaused();
			}
		}

		public virtual void OnGameModeResumed()
		{
			if (_subModulesContainer != null)
			{
				_subModulesContainer.OnGameModeResumed();
			}
		}

		/// <summary>
		/// The container is created on first use and the add result is discarded, so a rejected
		/// module goes unreported.
		/// </summary>
		public void AddSubModule(IGameModeModule module)
		{
			if (_subModulesContainer == null)
			{
				_subModulesContainer = new GameModeModulesContainer();
			}
			_subModulesContainer.TryAddModule(module);
		}

		public bool TryGetFirstSubModuleOfType<T>(out T foundSubModule) where T : IGameModeModule
		{
			// Without submodules this returns false quietly, unlike the game mode's lookup, which
			// logs.
			if (_subModulesContainer == null)
			{
				foundSubModule = default(T);
				return false;
			}

			return _subModulesContainer.TryGetFirstModuleOfType<T>(out foundSubModule);
		}

		#endregion

		#region Protected Functions

		protected virtual void Initialize() { }

		protected virtual void OnModuleEnabled(bool enabled) { }

		#endregion

		#region Private Members

		private bool _isEnabled = true;
		IGameMode _gameMode;
		GameModeModulesContainer _subModulesContainer;
		private Action<bool> _moduleEnabledEvent;

		#endregion Private Members
	}
}
