/*
 * Loads and unloads levels through AsyncOperationManager. Two operations wait on resources for a
 * level root or an object through IAsyncResourceManager, and a third polls AsyncRefContainer
 * references. The obsolete SceneManager loads its dependant levels at Start. On request, it works
 * out which tracked levels to unload and which to load, queues unload, load and resource
 * operations, and waits for the queue to drain. It then activates the loaded roots and raises
 * LevelsLoaded. _loadCounter makes each request wait while another load is running.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Level;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Level
{
	public class LevelLoadResourceOperation : IAsyncOperation
	{
		private string _levelName;

		public LevelLoadResourceOperation(string levelName)
		{
			this._levelName = levelName;
			base.ShowProgression = true;
		}

		public override IEnumerator OnExecute()
		{
			// The root is looked up when the operation runs, not when it is built, so it can be
			// queued right behind the load of the same level.
			yield return IAsyncResourceManager.WaitLoaded(LevelManager.Instance.GetLevelRootGameObject(this._levelName));
		}

		public override string FormatName
		{
			get
			{
				return "MENU_LOADINGRESOURCES";
			}
		}
	}

	public class LoadResourceOperation : IAsyncOperation
	{
		private GameObject _gameObject;

		public LoadResourceOperation(GameObject gameObject)
		{
			this._gameObject = gameObject;
			base.ShowProgression = true;
		}

		public override IEnumerator OnExecute()
		{
			yield return IAsyncResourceManager.WaitLoaded(this._gameObject);
		}

		public override string FormatName
		{
			get
			{
				return "MENU_LOADINGRESOURCES";
			}
		}
	}

	public class WaitLoadResourceOperation : IAsyncOperation
	{
		private GameObject _gameObject;

		private bool _recursive;

		public WaitLoadResourceOperation(GameObject gameObject, bool recursive)
		{
			this._gameObject = gameObject;
			this._recursive = recursive;
		}

		public override IEnumerator OnExecute()
		{
			// Recursive mode also collects containers on children, inactive ones included;
			// otherwise only the object itself is searched. The set is fixed when execution
			// starts.
			AsyncRefContainer[] containers;
			if (this._recursive)
			{
				containers = this._gameObject.GetComponentsInChildren<AsyncRefContainer>(true);
			}
			else
			{
				containers = this._gameObject.GetComponents<AsyncRefContainer>();
			}
			bool loadingResource = false;
			do
			{
				loadingResource = false;
				foreach (AsyncRefContainer asyncRefContainer in containers)
				{
					List<IAsyncRef> resourceRefs = asyncRefContainer.ResourceRefs;
					int count = resourceRefs.Count;
					for (int i = 0; i < count; i++)
					{
						// A missing or still-loading resource yields one frame before the next
						// reference is checked. Passes repeat until one finds nothing loading, and
						// having no containers finishes at once.
						if (resourceRefs[i].Resource == null || resourceRefs[i].Resource.Status == AsyncResourceStatus.Loading)
						{
							loadingResource = true;
							yield return null;
						}
					}
				}
			}
			while (loadingResource);
			yield break;
		}
	}

	[Obsolete]
	public class SceneManager : IGenericManager<SceneManager>
	{
		[SerializeField]
		private List<string> _dependantLevels;

		/// <summary>
		/// Levels loaded by this manager; only these are candidates for unloading.
		/// </summary>
		private List<string> _currentLevels = new List<string>();

		private static string _editorStartLevel = string.Empty;

		private SceneManager.LevelsLoadedEvent _levelsLoadedEvent;

		/// <summary>
		/// Nonzero while InternalLoadLevelsCoroutine runs, and the public load coroutines wait for
		/// it to return to zero.
		/// </summary>
		private int _loadCounter;

		public delegate void LevelsLoadedEvent();

		public bool IsLoadingLevels
		{
			get
			{
				return this._loadCounter != 0;
			}
		}

		public static string EditorStartLevel
		{
			get
			{
				return SceneManager._editorStartLevel;
			}
			set
			{
				SceneManager._editorStartLevel = value;
			}
		}

		public List<string> DependantLevels
		{
			get
			{
				return this._dependantLevels;
			}
		}

		public event SceneManager.LevelsLoadedEvent LevelsLoaded
		{
			add
			{
				this._levelsLoadedEvent -= value;
				this._levelsLoadedEvent += value;
			}
			remove
			{
				this._levelsLoadedEvent -= value;
			}
		}

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void OnDestroy()
		{
			this._levelsLoadedEvent = null;
			base.OnDestroy();
		}

		private void Reset()
		{
			// Unity calls Reset when the component is added or reset in the editor, which gives an
			// empty dependency list.
			this._dependantLevels = new List<string>();
		}

		protected override void Start()
		{
			base.Start();
			List<string> unloadLevels = new List<string>();
			List<string> loadLevels;
			if (this._dependantLevels != null)
			{
				loadLevels = new List<string>(this._dependantLevels);
			}
			else
			{
				loadLevels = new List<string>();
			}
			// Registers this object as a loaded level under its own name if LevelManager does not
			// know it yet.
			if (LevelManager.Instance.GetLevel(base.gameObject.name) == null)
			{
				LevelManager.Instance._AddLoadedLevel(base.gameObject);
			}
			this.LoadLevelsAdditive(loadLevels, unloadLevels);
		}

		public IAsyncOperation LoadLevel(string levelName)
		{
			return this.LoadLevelWithDependencies(levelName, null);
		}

		public IAsyncOperation LoadLevelWithDependencies(string levelName, List<string> levelDependencies)
		{
			IAsyncOperation operation = new IAsyncOperation(this.LoadLevelWithDependenciesCoroutine(levelName, levelDependencies), "Load level")
			{
				ShowProgression = true
			};
			// Executed at once rather than queued, unlike the operations it queues internally.
			operation.Execute();
			return operation;
		}

		private IEnumerator LoadLevelWithDependenciesCoroutine(string levelName, List<string> levelDependencies)
		{
			while (this._loadCounter != 0)
			{
				yield return null;
			}
			List<string> list = new List<string>();
			list.Add(levelName);
			if (levelDependencies != null && levelDependencies.Count > 0)
			{
				list.AddRange(levelDependencies);
			}
			List<string> loadLevels = list;
			List<string> unloadLevels = new List<string>();
			if (this._currentLevels.Count > 0)
			{
				// Example: with tracked levels [A, B], LoadLevelWithDependencies("C", ["B"]) gives
				// load [C, B] and unload [A].
				unloadLevels = this._currentLevels.FindAll((string level) => !loadLevels.Contains(level));
			}
			// This runs after the unload list is built. If B were dropped first for being loaded,
			// it would also land in the unload list. Here the load list becomes [C].
			loadLevels.RemoveAll((string level) => LevelManager.Instance.IsLevelLoaded(level));
			yield return this.InternalLoadLevels(loadLevels, unloadLevels);
			yield break;
		}

		public IAsyncOperation LoadLevelsAdditive(List<string> loadLevels, List<string> unloadLevels)
		{
			IAsyncOperation operation = new IAsyncOperation(this.LoadLevelsAdditiveCoroutine(loadLevels, unloadLevels), "Load level")
			{
				ShowProgression = true
			};
			operation.Execute();
			return operation;
		}

		private IEnumerator LoadLevelsAdditiveCoroutine(List<string> loadLevels, List<string> unloadLevels)
		{
			while (this._loadCounter != 0)
			{
				yield return null;
			}
			yield return this.InternalLoadLevels(loadLevels, unloadLevels);
			yield break;
		}

		private IAsyncOperation InternalLoadLevels(List<string> loadLevels, List<string> unloadLevels)
		{
			IAsyncOperation operation = new IAsyncOperation(this.InternalLoadLevelsCoroutine(loadLevels, unloadLevels), "Load level")
			{
				ShowProgression = true
			};
			operation.Execute();
			return operation;
		}

		private IEnumerator InternalLoadLevelsCoroutine(List<string> loadLevels, List<string> unloadLevels)
		{
			this._loadCounter++;
			AsyncOperationManager operationManager = TrueSingleton<AsyncOperationManager>.Instance;
			int i = 0;
			int count = unloadLevels.Count;
			while (i < count)
			{
				// All unloads are queued before any load.
				operationManager.AddQueuedOperation(new UnloadLevelOperation(unloadLevels[i], null, true));
				i++;
			}
			int loadLevelCount = loadLevels.Count;
			i = 0;
			while (i < loadLevelCount)
			{
				operationManager.AddQueuedOperation(new LoadLevelOperation(loadLevels[i], null, true));
				// Each level's resource wait is queued right after its load operation.
				operationManager.AddQueuedOperation(new LevelLoadResourceOperation(loadLevels[i]));
				i++;
			}
			// Unloaded levels leave the tracked list as soon as they are queued, not when they
			// finish.
			this._currentLevels.RemoveAll((string level) => unloadLevels.Contains(level));
			// Waits until the shared manager reports no queued operations and none waiting on
			// scene activation, whoever queued them.
			while (operationManager.HasQueuedOperations || operationManager.HasAllowSceneActivationOperations)
			{
				yield return null;
			}
			this._currentLevels.AddRange(loadLevels);
			i = 0;
			while (i < loadLevelCount)
			{
				// Roots are activated only after all queued work has finished.
				LevelManager.Instance.GetLevelRootGameObject(loadLevels[i]).SetActive(true);
				i++;
			}
			// Decremented before LevelsLoaded fires, so a listener can start another load without
			// waiting.
			this._loadCounter--;
			if (this._levelsLoadedEvent != null)
			{
				this._levelsLoadedEvent();
			}
			yield break;
		}
	}
}
