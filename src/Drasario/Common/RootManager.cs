/*
 * Runs before the first scene loads to make sure the root manager scene is present before other
 * scenes run. It hides the roots of every loaded scene, then finds the root scene or loads it
 * additively. When a RootManager component sits at the root of that scene, it is stored in static
 * state and all loaded scenes are reactivated. Scenes that load before then are hidden by
 * OnSceneLoaded. IsReady and GetRootManager read that shared state.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace Drasario.Common
{
    [HelpURL("https://wiki.example/pages/RootManager")]
    public class RootManager : MonoBehaviour
    {
        public static string RootManagerSceneName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(Project.RootManagerScenePath);
            }
        }

        #region static_root_loader



        // Starting point of the game. Indicates that the scripts declared in the root scene will
        // be initialized when the game starts. Triggers before the first scene is loaded.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void OnGameLoad()
        {
            if (!Project.NeedsRootManagerScene) return; // Zero Manager in executable scene.

            Scene rootManagerScene = FindRootManagerScene();

            // Hiding first keeps scene objects inactive until FindRootManager turns every loaded
            // scene back on.
            DisableLoadedScenes();
            // Until a manager is found, every scene that loads is hidden; the handler unsubscribes
            // once the root scene arrives.
            SceneManager.sceneLoaded += OnSceneLoaded;

            if (rootManagerScene.IsValid())
            {
                if (rootManagerScene.isLoaded) // Scene is loaded - cool just find the game mgrs.
                {
                    FindRootManager(rootManagerScene);
                }
                else // scene needs to load
                {
                    SceneManager.sceneLoaded += OnSceneLoaded;
                }
            }
            else
            {
                // The root scene is not in the scene list, so it is loaded additively.
                LoadRootManagerScene();
            }
        }

        private static void EnableLoadedScenes()
        {
            // SetRootsActive toggles only root objects; children follow their parents' active
            // state.
            for (int i = 0; i < SceneManager.sceneCount; ++i)
            {
                SceneManager.GetSceneAt(i).SetRootsActive(true);
            }
        }

        private static void DisableLoadedScenes()
        {
            for (int i = 0; i < SceneManager.sceneCount; ++i)
            {
                SceneManager.GetSceneAt(i).SetRootsActive(false);
            }
        }

        // Useful when new scenes are loaded dynamically after startup.
        private static void OnSceneLoaded(Scene scene, LoadSceneMode loadingMode)
        {
            // Only this scene is not disabled as it is the manager scene.
            if (scene.name.Equals(RootManagerSceneName))
            {
                // This call reactivates all loaded scenes if a manager is found, and the handler
                // is removed either way.
                FindRootManager(scene);
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            else
            {
                // Once a manager exists, scenes loaded later stay active.
                if (_rootManager == null)
                {
                    // Hide scene
                    scene.SetRootsActive(false);
                }
            }
        }

        public static bool IsRootManagerSceneLoaded()
        {
            // A stored manager means its scene has loaded, so the scene lookup is skipped.
            if (_rootManager != null)
                return true;

            Scene rootManagerScene = FindRootManagerScene();

            return rootManagerScene.IsValid() && rootManagerScene.isLoaded;
        }

        // --------------------------

        private static void LoadRootManagerScene()
        {
            // The returned Scene may not be loaded yet; if so, OnRootManagerSceneLoaded waits for
            // the sceneLoaded event.
            _rootManagerScene = _LoadRootManagerScene();
            if (_rootManagerScene.Value.isLoaded)
                OnRootManagerSceneLoaded(_rootManagerScene.Value, LoadSceneMode.Additive);
            else
                SceneManager.sceneLoaded += OnRootManagerSceneLoaded;
        }

        private static void OnRootManagerSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Other scenes loading meanwhile are ignored and the handler stays subscribed.
            if (scene == _rootManagerScene)
            {
                SceneManager.sceneLoaded -= OnRootManagerSceneLoaded;
                FindRootManager(scene);
                // The scene loaded but had no RootManager on any root object.
                if (_rootManager == null)
                {
                    IDrasarioLogger.LogError<CommonRuntimeTags.SceneManagement>("_rootManager is null after the _rootManagerScene (" + scene.name + ") has been loaded.", null);
                }
            }
        }

        /// <summary>
        /// Null until the root scene is loaded or found, so IsRootManagerScene is false before
        /// then.
        /// </summary>
        private static Scene? _rootManagerScene = null;

        private static Scene _LoadRootManagerScene()
        {
            return SceneManager.LoadScene(Project.RootManagerScenePath, new LoadSceneParameters(LoadSceneMode.Additive));
        }

        private static Scene FindRootManagerScene()
        {
            return SceneManager.GetSceneByName(RootManagerSceneName);
        }

        private static bool FindRootManager(Scene scene)
        {
            // Root objects of an unloaded scene are not available, so the search fails.
            if (!scene.isLoaded) return false;

            GameObject[] rootGameObjects = scene.GetRootGameObjects();
            for (int i = 0; i < rootGameObjects.Length; ++i)
            {
                // Only root objects are searched, and the first match wins.
                RootManager gameMgr = rootGameObjects[i].GetComponent<RootManager>();
                if (gameMgr != null)
                {
                    _rootManager = gameMgr;
                    _rootManagerScene = scene;
                    EnableLoadedScenes();
                    return true;
                }
            }

            return false;
        }

        #endregion //static_root_loader

        private static RootManager _rootManager = null;

        public static RootManager GetRootManager() { return _rootManager; }
        public static bool IsReady() { return (_rootManager != null); }
        public static bool IsRootManagerScene(Scene scene)
        {
            return _rootManagerScene == scene;
        }

        protected void Awake()
        {
            // The first instance to wake is kept; later instances do not replace it.
            if (_rootManager == null)
            {
                _rootManager = this;
            }
        }
    }
}
