using Drasario.Common;
using Unity.Entities;
using System.Collections.Generic;

namespace Drasario.Core.Game
{
	/// <summary>
	/// <para>Container for all the Game Mode Modules attached to a Game Mode.</para>
	/// </summary>
	public class GameModeModulesContainer : IDeletable
	{
		/// <summary>
		/// Every module is in _modules; the other lists hold only those that asked for that update,
		/// in the order they were added.
		/// </summary>
		private List<IGameModeModule> _modules;
		private List<IGameModeModule> _updatedModules;
		private List<IGameModeModule> _fixedUpdatedModules;
		private List<IGameModeModule> _lateUpdatedModules;

		public void Delete()
		{
			if (_modules != null) 
			{
				// Modules are deleted here, so the container owns every module added to it.
				foreach (IGameModeModule module in _modules)
					module?.Delete();

				_modules.Clear();
				_modules = null;
			}

			if (_updatedModules != null) 
			{
				_updatedModules.Clear();
				_updatedModules = null;
			}

			if (_fixedUpdatedModules != null) 
			{
				_fixedUpdatedModules.Clear();
				_fixedUpdatedModules = null;
			}

			if (_lateUpdatedModules != null) 
			{
				_lateUpdatedModules.Clear();
				_lateUpdatedModules = null;
			}
		}

		public void Update(float deltaTime)
		{
			if (_updatedModules == null)
				return;

			foreach(IGameModeModule module in _updatedModules)
			{
				// Disabled modules stay listed and are skipped each frame rather than removed.
				if (!module.IsEnabled)
					continue;

				module.Update(deltaTime);
			}
		}

		public void FixedUpdate(float deltaTime)
		{
			if (_fixedUpdatedModules == null)
				return;

			foreach(IGameModeModule module in _fixedUpdatedModules)
			{
				if (!module.IsEnabled)
					continue;
				
				module.FixedUpdate(deltaTime);
			}
		}

		public void LateUpdate(float deltaTime)
		{
			if (_lateUpdatedModules == null)
				return;

			foreach(IGameModeModule module in _lateUpdatedModules)
			{
				if (!module.IsEnabled)
					continue;
				
				module.LateUpdate(deltaTime);
			}
		}

		/// <summary>
		/// <para>Adds a new Game Mode module into this container.</para>
		/// </summary>
		public bool TryAddModule(IGameModeModule module)
		{
			if (_modules == null)
				_modules = new List<IGameModeModule>();

			// Adding the same module again is refused and returns false, so no module is updated
			// twice.
			if (!_modules.Contains(module))
			{
				_modules.Add(module);

				if (module.HasUpdate)
				{
					if (_updatedModules == null)
						_updatedModules = new List<IGameModeModule>();
					
					_updatedModules.Add(module);
				}

				if (module.HasFixedUpdate)
				{
					if (_fixedUpdatedModules == null)
						_fixedUpdatedModules = new List<IGameModeModule>();
					
					_fixedUpdatedModules.Add(module);
				}

				if (module.HasLateUpdate)
				{
					if (_lateUpdatedModules == null)
						_lateUpdatedModules = new List<IGameModeModule>();
					
					_lateUpdatedModules.Add(module);
				}

				return true;
			}
			return false;
		}

		/// <summary>
		/// <para>Tries to get the FIRST module of the searched type.</para>
		/// </summary>
		public bool TryGetFirstModuleOfType<T>(out T foundModule) where T : IGameModeModule
		{
			if (_modules == null)
			{
				foundModule = default(T);
				return false;
			}

			int count = _modules.Count;
			for (int i = 0; i < count; i++)
			{
				IGameModeModule module = _modules[i];
				// The as cast works here only if T is a reference type.
				foundModule = module as T;
				if (foundModule != null)
					return true;
			}

			foundModule = default(T);

			return false;
		}

		/// <summary>
		/// <para>Call OnGameModePreStart on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
		{
			if (_modules == null)
				return;

			// Modules are called in insertion order, which is why a rewind module must come before
			// a time module.
			foreach (IGameModeModule module in _modules)
			{
				module.OnGameModePreStart(ref gameModeRequiredOperations);
			}
		}

		/// <summary>
		/// <para>Call OnGameModeStart on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModeStart()
		{
			if (_modules == null)
				return;

			foreach (IGameModeModule module in _modules)
			{
				module.OnGameModeStart();
			}
		}

		/// <summary>
		/// <para>Call OnGameModeStop on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModeStop()
		{
			if (_modules == null)
				return;

			foreach (IGameModeModule module in _modules)
			{
				module.OnGameModeStop();
			}
		}

		/// <summary>
		/// <para>Call OnGameModePostStop on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModePostStop()
		{
			if (_modules == null)
				return;

			foreach (IGameModeModule module in _modules)
				module.OnGameModePostStop();
		}

		/// <summary>
		/// <para>Call OnGameModePaused on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModePaused()
		{
			if (_modules == null)
				return;

			foreach (IGameModeModule module in _modules)
			{
				module.OnGameModePaused();
			}
		}

		/// <summary>
		/// <para>Call OnGameModeResumed on all Game Mode Modules.</para>
		/// </summary>
		public void OnGameModeResumed()
		{
			if (_modules == null)
				return;

			foreach (IGameModeModule module in _modules)
			{
				module.OnGameModeResumed();
			}
		}
	}
}
