/*
 * Tracks levels by name and drives their loading and unloading as additive scenes. Public load and
 * unload calls wrap each request in a LoadLevelOperation or UnloadLevelOperation and call Execute.
 * LoadLevelCoroutine and UnloadLevelCoroutine then check the level's status in _levels, do the
 * scene work, and set the level's status or an error on the operation. _loadingLevel and
 * _loadingOperation mark the single load in progress, so a second load started before the first
 * finishes fails. Once a level loads, every component under its root that has a public
 * OnLevelLoaded method is invoked by reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.AddressableAssets;

namespace Drasario.Core.Game
{
    public class LevelManager : Drasario.Common.SingletonScriptableObject<LevelManager>
    {
        /// <summary>
        /// Holds every level registered by name, including ones whose load failed. An entry leaves
        /// only when UnloadLevelCoroutine removes a level it has unloaded.
        /// </summary>
        private Dictionary<string,Level>	_levels = new Dictionary<string, Level>();
        /// <summary>
        /// Non-null only from the start of a load until LoadLevelCoroutine finishes or fails it.
        /// IsLoadingLevel and LoadingLevel read this field.
        /// </summary>
        private Level						_loadingLevel = null;
        /// <summary>
        /// Set together with _loadingLevel so that LoadingProgress can report the operation's
        /// Progress. It reports 0 when no load is running.
        /// </summary>
        private LoadLevelOperation						_loadingOperation = null;
        private LevelStatusChangedEvent		_levelStatusChangedEvent = null;

        [SerializeField]
        private		bool		_useAssetBundleInEditor;
        [SerializeField]
        private		bool		_enableLog;

        // In progress
        public		bool		IsLoadingLevel
        {
            get
            {
                return (_loadingLevel != null);
            }
        }

        // Level name
        public		string		LoadingLevel
        {
            get
            {
                if (_loadingLevel == null)
                {
                    return string.Empty;
                }
                return _loadingLevel.Name;
            }
        }

        // Progress
        public		float		LoadingProgress
        {
            get
            {
                if (_loadingOperation == null)
                    return 0f;
                return _loadingOperation.Progress;
            }
        }
        
        // Log
        public		bool		EnableLog
        {
            get
            {
                return _enableLog;
            }
            set
            {
                _enableLog = value;
            }
        }

        // Asset Bundle management
        public		bool		UseAssetBundleInEditor
        {
            get
            {
                return _useAssetBundleInEditor;
            }
            set
            {
                _useAssetBundleInEditor = value;
            }
        }

        /// <summary>
		/// Returns the root game object of a level
		/// </summary>
		public		GameObject		GetLevelRootGameObject(string levelName)
        {
            // The level must already be registered in _levels, because the result of GetLevel is
            // dereferenced directly.
            return GetLevel(levelName).RootGameObject;
        }

        public List<Level> GetLoadedLevels()
        {
            // Returns a copy of the values, so callers can change the list without touching
            // _levels. The list holds levels of every status, not only loaded ones.
            return new List<Level>(_levels.Values);
        }

        ////////////////////////////////////////////////////////////
		// Events
		
		/// <summary>
		/// This event is raised each time a new level state is activated
		/// </summary>
		public		event		LevelStatusChangedEvent		LevelStatusChanged
        {
            add
            {
                // Removing the handler first means that adding the same handler twice still leaves
                // it subscribed once. Removing a handler that is not subscribed does nothing.
                _levelStatusChangedEvent -= value;
                _levelStatusChangedEvent += value;
            }
            remove
            {
                _levelStatusChangedEvent -= value;
            }
        }
        public		Level		GetLevel(string levelName)
        {
            Level level = null;
            // TryGetValue leaves level null when the name is missing, so an unknown name returns
            // null instead of throwing.
            _levels.TryGetValue(levelName, out level);
            return level;
        }

        public		bool		IsLevelLoaded(string name)
        {
            Level level = GetLevel(name);
            // Only the Loaded status counts; a level that is Loading, Unloading or LoadingFailed
            // returns false.
            return (level != null) && (level.Status == LevelStatus.Loaded);
        }

        /// <summary>
		/// Add level that was not loaded by the level manager
		/// </summary>
		public		void		_AddLoadedLevel(GameObject levelRootObject)
        {
            // The level is keyed by the root object's name. Unloading later passes that name to
            // SceneManager as the scene name.
            Level level = new Level(levelRootObject.name);

            // Dictionary.Add throws ArgumentException if a level with this name is already
            // registered.
            _levels.Add(level.Name, level);

            level._SetRootGameObject(levelRootObject);
            level._SetStatus(LevelStatus.Loaded);
            // Passing true includes inactive children, so their OnLevelLoaded methods run too.
            SendMessageRecursive(levelRootObject, "OnLevelLoaded", true);
        }

        /// <summary>
		/// Async load a level
		/// </summary>
		public		LoadLevelOperation		LoadLevelAsync(string levelName, Drasario.Common.AsyncOperationEvent doneEvent = null)
        {
            return LoadLevel(levelName, doneEvent, true);
        }

        /// <summary>
		/// Immediately load a level
		/// </summary>
		public		LoadLevelOperation		LoadLevel(string levelName, Drasario.Common.AsyncOperationEvent doneEvent = null)
        {
            return LoadLevel(levelName, doneEvent, false);
        }

        /// <summary>
		/// Async unload a level
		/// </summary>
		public		UnloadLevelOperation	UnloadLevelAsync(string levelName, Drasario.Common.AsyncOperationEvent doneEvent = null)
        {
            return UnloadLevel(levelName, doneEvent, true);
        }

        /// <summary>
		/// Immediately unload a level
		/// </summary>
		public		UnloadLevelOperation	UnloadLevel(string levelName, Drasario.Common.AsyncOperationEvent doneEvent = null)
        {
            return UnloadLevel(levelName, doneEvent, false);
        }

        /// <summary>
		/// Cleanup events
		/// </summary>
		protected override void		OnDestroy()
        {
            // Dropping the delegate releases every subscriber before the base OnDestroy runs.
            _levelStatusChangedEvent = null;
            base.OnDestroy();
        }

        /// <summary>
		/// Manager behaviour messages
		/// </summary>
		// Utility function
        private static void SendMessageRecursive(GameObject gameObject, string methodName, bool bIncludeInactive = false)
        {
            // Send message
            Component[] components = gameObject.GetComponentsInChildren<Component>(bIncludeInactive);
            foreach (Component component in components)
            {
                // Null entries in the component array are skipped.
                if (component != null)
                {

                    // GetMethod finds a public method by this name, and Invoke passes no
                    // arguments. Components without such a method are left alone.
                    MethodInfo method = component.GetType().GetMethod(methodName);
                    if (method != null)
                    {
                        method.Invoke(component, new object[] { });
                    }
                }
            }
        }

		/// <summary>
		/// Load functions
		/// </summary>
		private		LoadLevelOperation			LoadLevel(string levelName, Drasario.Common.AsyncOperationEvent doneEvent, bool asynchrone)
        {
            // Execute on the operation starts the work; the returned operation is how the caller
            // follows its progress and errors.
            LoadLevelOperation op = new LoadLevelOperation(levelName, doneEvent, asynchrone);
            op.Execute();
            return op;
        }
        
        public static GameObject GetMainRoot(Scene scene)
        {
            GameObject[] gameObjects = scene.GetRootGameObjects();
            GameObject rootGameObject = null;
            for (int i = 0; i < gameObjects.Length; ++i)
            {
                GameObject go = gameObjects[i];
                // A root counts only if none of the HideAndDontSave bits and not HideInHierarchy
                // is set, so hidden helper objects are ignored.
                if ((go.hideFlags & (HideFlags.HideAndDontSave)) == 0 && (go.hideFlags & HideFlags.HideInHierarchy) == 0)
                {
                    // Check to see if there is more than a root gameobject excluding RootManager
                    if (rootGameObject != null)
                    {
                        // Two visible roots are treated as an error: the error is logged and null
                        // is returned instead of picking one of them.
                        Debug.LogError("[LevelManager] Level has more than one root: " + scene.name);
                        return null;
                    }
                    rootGameObject = go;
                }
            }

            if (rootGameObject == null)
            {
                // A scene with no visible root also logs an error, and the null falls through to
                // the return.
                Debug.LogError("[LevelManager] Level have no root: " + scene.name);
            }

            return rootGameObject;
        }

        public IEnumerator	LoadLevelCoroutine(LoadLevelOperation operation)
        {
            string levelName = operation.Level;

            Level level = GetLevel(levelName);
            // The first load of a name registers a new NotLoaded level. It stays in _levels even
            // if the load is then rejected or fails.
            if (level == null)
            {
                level = new Level(levelName);
                _levels.Add(levelName, level);
            }

            // Only one load may run at a time; any request made while _loadingLevel is set fails,
            // whatever level it names.
            if (_loadingLevel != null)
            {
                operation._SetError("A level " + _loadingLevel.Name + " is already loading");
            }
            else if (level.Status == LevelStatus.NotLoaded)
            {
                // The loading slot is claimed before the first yield, which blocks other loads
                // that start while this one waits.
                _loadingLevel = level;
                _loadingOperation = operation;

                level._SetStatus(LevelStatus.Loading);

                if (_enableLog)
                {
                    Debug.Log("Begin loading level: " + level.Name);
                }

                if(operation.IsAsynchronous)
                {
                    AsyncOperation loadOperation = null;
                    // Try to load from the asset bundles.
                    string levelFilePath;
                    // The asset bundle path is used only when full asset bundles are active and
                    // LevelList knows a file path for this level. Otherwise the scene is loaded by
                    // name.
                    if (Drasario.Common.IAsyncResourceManager.Instance.FullAssetBundlesActivated && LevelList.Instance.GetLevelPath(levelName, out levelFilePath))
                    {
                        Drasario.Common.IAsyncRef levelRef = new Drasario.Common.IAsyncRef();
                        levelRef.FilePath = levelFilePath;
                        levelRef.IsLevel = true;

                        level.AsyncRef = levelRef;

                        yield return levelRef.LoadAsync();

                        // If the bundle did not load or holds no streamed scene, loadOperation
                        // stays null and no scene load starts. The scene lookup below then decides
                        // the outcome.
                        if (levelRef.Resource != null && levelRef.Resource.IsStreamedSceneAssetBundle())
                        {
                            string scenePath = levelRef.Resource.GetFirstScenePathFromAssetBundle();
                            loadOperation = SceneManager.LoadSceneAsync(scenePath, LoadSceneMode.Additive);
                        }
                    }
                    else
                    {
                        loadOperation = SceneManager.LoadSceneAsync(levelName, LoadSceneMode.Additive);

                    }

                    if (loadOperation != null)
                    {
                        operation._SetAsyncOperation(loadOperation);
                        yield return loadOperation;
                        if (!loadOperation.isDone)
                        {
                            Debug.Log("AsyncOperation Error");
                        }
                    }
                }
                else
                {
                    SceneManager.LoadScene(levelName, LoadSceneMode.Additive);
                    // A scene loaded with SceneManager.LoadScene is only ready on the next frame,
                    // so one frame passes before the scene is looked up.
                    yield return null;
                }

                // The scene is looked up by level name on every path, including the asset bundle
                // path, so the bundle's scene must carry the level's name.
                Scene levelScene = SceneManager.GetSceneByName(levelName);
                // An invalid scene means nothing was loaded under that name. The loading slot is
                // freed, the error is set, and the level is left as LoadingFailed.
                if (!levelScene.IsValid())
                {
                    _loadingLevel = null;
                    _loadingOperation = null;
                    operation._SetError("The scene of the level was not found:" + level.Name);
                    level._SetStatus(LevelStatus.LoadingFailed);
                    yield break;
                }

                // isValid here only means the scene has at least one root object. A scene with
                // none is still marked Loaded below, just without a root.
                bool isValid = levelScene.GetRootGameObjects().Length > 0;
                // A root that was already set, for example by _AddLoadedLevel, is kept. Otherwise
                // GetMainRoot picks the single visible root or returns null.
                if (level.RootGameObject == null&& isValid)
                {
                    level._SetRootGameObject(GetMainRoot(levelScene));
                }

                // The loading slot is freed before the outcome is decided, so it is released on
                // both the success path and the failure path below.
                _loadingLevel = null;
                _loadingOperation = null;

                GameObject levelRootGameObject = level.RootGameObject;
                // Success needs either a root or an empty scene. For example, a scene with two
                // visible roots gets a null root from GetMainRoot and goes to the failure branch.
                if (levelRootGameObject != null||!isValid)
                {
                    level._SetStatus(LevelStatus.Loaded);
                    if (levelRootGameObject != null)
                    {
                        SendMessageRecursive(levelRootGameObject, "OnLevelLoaded", true);
                    }
                    if (_enableLog)
                    {
                        Debug.Log("End loading level " + level.Name);
                    }                    
                }
                else
                {
                    if (levelRootGameObject == null)
                    {
                        // A null root while root objects exist is reported as an error, and the
                        // level becomes LoadingFailed.
                        operation._SetError("The root game object of the level was not found:" + level.Name);
                        level._SetStatus(LevelStatus.LoadingFailed);
                    }
                    else if (levelRootGameObject.transform.parent != null)
                    {
                        operation._SetError("The root game object of the level is not root:" + level.Name);
                        level._SetStatus(LevelStatus.LoadingFailed);
                    }
                }
            }
            else if (level.Status == LevelStatus.Loaded)
            {
                // Loaded, LoadingFailed and Unloading all reject the request. Because a
                // LoadingFailed level stays in _levels, the same name cannot be loaded again here.
                operation._SetError("Level " + level.Name + " is already loaded");
            }
            else if (level.Status == LevelStatus.LoadingFailed)
            {
                operation._SetError("Level " + level.Name + " is already failed");
            }
            else if (level.Status == LevelStatus.Unloading)
            {
                operation._SetError("Level " + level.Name + " is already unloading");
            }
        }

        private		UnloadLevelOperation	UnloadLevel(string levelName, Drasario.Common.AsyncOperationEvent doneEvent, bool asynchrone)
        {
            UnloadLevelOperation op = new UnloadLevelOperation(levelName, doneEvent, asynchrone);
            op.Execute();
            return op;
        }

        public IEnumerator	UnloadLevelCoroutine(UnloadLevelOperation operation)
        {
            // Only a registered level in the Loaded status is unloaded. Every other case sets an
            // error on the operation and goes on to the final frame.
            Level level = GetLevel(operation.Level);
            if (level == null)
            {
                operation._SetError("Level " + operation.Level + " was not loaded");
            }
            else if (level.Status == LevelStatus.Loading)
            {
                operation._SetError("Level " + operation.Level + " is already loading");
            }
            else if (level.Status == LevelStatus.Unloading)
            {
                operation._SetError("Level " + operation.Level + " is already unloading");
            }
            else if (level.Status != LevelStatus.Loaded)
            {
                operation._SetError("Level " + operation.Level + " was not loaded");
            }
            else
            {
                GameObject levelRootGameObject = level.RootGameObject;

                // A Loaded level without a root, such as one from an empty scene, is not unloaded.
                // The error is set and the level stays Loaded in _levels.
                if (levelRootGameObject != null)
                {
                    if (_enableLog)
                    {
                        Debug.Log("Begin unloading level: " + level.Name);
                    }

                    level._SetStatus(LevelStatus.Unloading);

                    // The scene is unloaded by the level name, which is the same name used to load
                    // it.
                    yield return SceneManager.UnloadSceneAsync(level.Name);

                    if (_enableLog)
                    {
                        Debug.Log("End unloading level " + level.Name);
                    }

                    if (_enableLog)
                    {
                        Debug.Log("Unloaded level " + level.Name);
                    }
                    // After unloading, the level leaves _levels and is deleted, so a later load of
                    // the same name starts from a fresh NotLoaded entry. UnloadUnusedAssets then
                    // frees assets that are no longer referenced.
                    level._SetStatus(LevelStatus.NotLoaded);
                    _levels.Remove(level.Name);
                    level.Delete();
                    Resources.UnloadUnusedAssets();
                }
                else
                {
                    operation._SetError("The root game object of the level was not found:" + level.Name);
                }
            }

            // This final yield makes every outcome, early errors included, take at least one
            // frame.
            yield return null;
        }

        /// <summary>
        /// Called by level when the status changing
        /// </summary>
        internal		void	_LevelStatusChanged(Level level)
        {
            // Raises LevelStatusChanged only when at least one handler is subscribed.
            if (_levelStatusChangedEvent != null)
            {
                _levelStatusChangedEvent(level);
            }
        }
    }
}
