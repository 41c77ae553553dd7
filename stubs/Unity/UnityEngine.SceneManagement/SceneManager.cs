// Stand-in for the Unity engine (UnityEngine.SceneManagement.Scene, SceneManager): not the engine; scenes are built
// in code (registered with UnityEngine.StandIn.Engine.RegisterScene) and loaded singly or additively; LoadScene
// loads on the next frame, LoadSceneAsync completes on a later frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Keeps scene state for code that calls the engine's scene API. Registered scenes carry a
    /// build callback, and each load or unload is queued in a pending list that ProcessPending
    /// runs, so nothing changes until the engine calls it. A queued load unloads the other loaded
    /// scenes in single mode, moves objects from the placeholder scene into the new one, defers the
    /// build callback and raises the scene events. A Scene is only a handle, looked up among the
    /// loaded scenes and the DontDestroyOnLoad scene, so it becomes invalid once its scene is
    /// unloaded.
    /// </summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }
    [Flags] public enum LocalPhysicsMode { None = 0, Physics2D = 1, Physics3D = 2 }
    [Flags] public enum UnloadSceneOptions { None = 0, UnloadAllEmbeddedSceneObjects = 1 }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; localPhysicsMode = LocalPhysicsMode.None; }
        public LoadSceneParameters(LoadSceneMode mode, LocalPhysicsMode physicsMode) { loadSceneMode = mode; localPhysicsMode = physicsMode; }
    }

    internal sealed class SceneData
    {
        static int s_NextHandle = 1;
        public readonly int handle = s_NextHandle++;
        public string name;
        public string path;
        public int buildIndex = -1;
        public bool isLoaded;
        public bool isUnloading;
        public bool isAuto; // the scene made for objects created before any scene was loaded
        public readonly List<GameObject> roots = new List<GameObject>();
    }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;
        internal Scene(SceneData data) { m_Handle = data?.handle ?? 0; }
        internal SceneData Data => SceneManager.ByHandle(m_Handle);

        public int handle => m_Handle;
        public bool IsValid() => Data != null;
        public string name { get => Data?.name; set { if (Data != null) Data.name = value; } }
        public string path => Data?.path ?? string.Empty;
        public int buildIndex => Data?.buildIndex ?? -1;
        public bool isLoaded => Data != null && Data.isLoaded;

        public GameObject[] GetRootGameObjects() => Data?.roots.Where(g => g != null).ToArray() ?? Array.Empty<GameObject>();
        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            if (Data != null) rootGameObjects.AddRange(Data.roots.Where(g => g != null));
        }
        public void SetRootsActive(bool active) { foreach (GameObject g in GetRootGameObjects()) g.SetActive(active); }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;
        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public bool Equals(Scene other) => other.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        sealed class Registered
        {
            public string path;
            public string name;
            public int buildIndex;
            public Action<Scene> build;
        }

        static readonly List<Registered> s_Registered = new List<Registered>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static SceneData s_Active;
        static SceneData s_DontDestroy;
        static readonly List<Action> s_Pending = new List<Action>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData ByHandle(int handle)
        {
            if (handle == 0) return null;
            if (s_DontDestroy != null && s_DontDestroy.handle == handle) return s_DontDestroy;
            return s_Loaded.FirstOrDefault(s => s.handle == handle);
        }

        // ---- engine side ----
        internal static void Register(string path, Action<Scene> build)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            Registered existing = s_Registered.FirstOrDefault(r => r.path == path);
            if (existing != null) { existing.build = build; return; }
            s_Registered.Add(new Registered { path = path, name = name, buildIndex = s_Registered.Count, build = build });
        }

        static Registered Lookup(string sceneNameOrPath)
        {
            if (sceneNameOrPath == null) return null;
            return s_Registered.FirstOrDefault(r => r.path == sceneNameOrPath)
                ?? s_Registered.FirstOrDefault(r => r.name == sceneNameOrPath)
                ?? s_Registered.FirstOrDefault(r => r.path.EndsWith("/" + sceneNameOrPath + ".unity", StringComparison.Ordinal)
                                                 || r.path.EndsWith("/" + sceneNameOrPath, StringComparison.Ordinal));
        }

        static SceneData EnsureActive()
        {
            if (s_Active == null)
            {
                s_Active = new SceneData { name = "Untitled", path = "", isLoaded = true, isAuto = true };
                s_Loaded.Add(s_Active);
            }
            return s_Active;
        }

        internal static void AddRoot(GameObject go, SceneData scene = null)
        {
            if (go.m_IsAsset) return;
            scene ??= go.m_Scene ?? EnsureActive();
            if (!scene.isLoaded && scene != s_DontDestroy && !s_Loaded.Contains(scene)) scene = EnsureActive();
            go.m_Scene = scene;
            if (!scene.roots.Contains(go)) scene.roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go)
        {
            go.m_Scene?.roots.Remove(go);
        }

        internal static void SetRootIndex(GameObject go, int index)
        {
            List<GameObject> roots = go.m_Scene?.roots;
            if (roots == null) return;
            roots.Remove(go);
            roots.Insert(Math.Max(0, Math.Min(index, roots.Count)), go);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            s_DontDestroy ??= new SceneData { name = "DontDestroyOnLoad", path = "", isLoaded = true, buildIndex = -1 };
            if (root.m_Scene == s_DontDestroy) return;
            RemoveRoot(root);
            root.m_Scene = s_DontDestroy;
            s_DontDestroy.roots.Add(root);
        }

        internal static void LoadFirstScene(string scene)
        {
            Registered r = Lookup(scene);
            if (r == null) { Debug.LogError($"Scene '{scene}' couldn't be loaded because it has not been registered."); return; }
            DoLoad(r, LoadSceneMode.Single, null);
        }

        internal static void ProcessPending()
        {
            if (s_Pending.Count == 0) return;
            Action[] now = s_Pending.ToArray();
            s_Pending.Clear();
            foreach (Action a in now) a();
        }

        internal static void ResetAll()
        {
            s_Loaded.Clear();
            s_Pending.Clear();
            s_Active = null;
            s_DontDestroy = null;
        }

        static SceneData DoLoad(Registered r, LoadSceneMode mode, SceneData data)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in s_Loaded.ToArray())
                    if (s != data && s.isLoaded && !s.isAuto) Unload(s);
            }
            data ??= new SceneData { name = r.name, path = r.path, buildIndex = r.buildIndex };
            if (!s_Loaded.Contains(data)) s_Loaded.Add(data);
            // Objects made before any scene was loaded (e.g. by BeforeSceneLoad hooks) join the first scene.
            foreach (SceneData auto in s_Loaded.Where(x => x.isAuto).ToArray())
            {
                foreach (GameObject g in auto.roots.ToArray()) { g.m_Scene = data; data.roots.Add(g); }
                auto.roots.Clear();
                auto.isLoaded = false;
                s_Loaded.Remove(auto);
                if (s_Active == auto) s_Active = null;
            }
            SceneData previousActive = s_Active;
            // Objects created while building the scene go into it.
            s_Active = data;
            // Awake and OnEnable come once every object of the scene exists, as when the engine loads a scene.
            data.isLoaded = true;
            Lifecycle.Deferred(() =>
            {
                try { r.build?.Invoke(new Scene(data)); }
                catch (Exception e) { Debug.LogException(e); }
            });
            if (mode == LoadSceneMode.Single || previousActive == null)
            {
                Time.s_TimeSinceLevelLoad0 = Time.time;
                if (previousActive != data)
                {
                    try { activeSceneChanged?.Invoke(previousActive != null ? new Scene(previousActive) : default, new Scene(data)); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            else s_Active = previousActive;
            try { sceneLoaded?.Invoke(new Scene(data), mode); }
            catch (Exception e) { Debug.LogException(e); }
            return data;
        }

        static void Unload(SceneData s)
        {
            if (s == s_DontDestroy) return;
            s.isUnloading = true;
            foreach (GameObject g in s.roots.ToArray()) if (g != null) Lifecycle.DestroyNow(g);
            s.roots.Clear();
            s.isLoaded = false;
            s_Loaded.Remove(s);
            if (s_Active == s) s_Active = null;
            try { sceneUnloaded?.Invoke(new Scene(s)); }
            catch (Exception e) { Debug.LogException(e); }
        }

        // ---- public API ----
        public static int sceneCount => s_Loaded.Count;

        public static Scene GetActiveScene() => new Scene(EnsureActive());
        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.isLoaded || d == s_DontDestroy) return false;
            if (d == s_Active) return true;
            SceneData old = s_Active;
            s_Active = d;
            activeSceneChanged?.Invoke(old != null ? new Scene(old) : default, scene);
            return true;
        }
        public static Scene GetSceneAt(int index) => new Scene(s_Loaded[index]);
        public static Scene GetSceneByName(string name) => new Scene(s_Loaded.FirstOrDefault(s => s.name == name));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = scene.Data;
            if (go == null || d == null) return;
            if (go.transform.parent != null) { Debug.LogError("Gameobject is not a root in a scene"); return; }
            RemoveRoot(go);
            go.m_Scene = d;
            d.roots.Add(go);
        }

        internal static int IndexOf(string path) => Lookup(path)?.buildIndex ?? -1;

        static Registered ByIndex(int index) => index >= 0 && index < s_Registered.Count ? s_Registered[index] : null;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => LoadSceneNextFrame(Lookup(sceneName), sceneName, mode);
        /// <summary>
        /// The localPhysicsMode of the parameters is dropped here and in the LoadSceneAsync
        /// overloads, so no separate physics scene is made. Unity instead gives the loaded scene
        /// its own physics scene when a mode other than None is set.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) => LoadSceneNextFrame(Lookup(sceneName), sceneName, parameters.loadSceneMode);
        public static void LoadScene(int sceneBuildIndex) => LoadScene(sceneBuildIndex, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) => LoadSceneNextFrame(ByIndex(sceneBuildIndex), sceneBuildIndex.ToString(), mode);
        public static Scene LoadScene(int sceneBuildIndex, LoadSceneParameters parameters) => LoadSceneNextFrame(ByIndex(sceneBuildIndex), sceneBuildIndex.ToString(), parameters.loadSceneMode);

        static Scene LoadSceneNextFrame(Registered r, string what, LoadSceneMode mode)
        {
            if (r == null)
            {
                Debug.LogError($"Scene '{what}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return default;
            }
            // The scene is listed (not loaded yet) from now on, as the engine does.
            var data = new SceneData { name = r.name, path = r.path, buildIndex = r.buildIndex };
            s_Loaded.Add(data);
            s_Pending.Add(() => DoLoad(r, mode, data));
            return new Scene(data);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName) => LoadSceneAsync(sceneName, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) => LoadAsync(Lookup(sceneName), sceneName, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) => LoadAsync(Lookup(sceneName), sceneName, parameters.loadSceneMode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) => LoadSceneAsync(sceneBuildIndex, LoadSceneMode.Single);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) => LoadAsync(ByIndex(sceneBuildIndex), sceneBuildIndex.ToString(), mode);
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneParameters parameters) => LoadAsync(ByIndex(sceneBuildIndex), sceneBuildIndex.ToString(), parameters.loadSceneMode);

        static AsyncOperation LoadAsync(Registered r, string what, LoadSceneMode mode)
        {
            if (r == null)
            {
                Debug.LogError($"Scene '{what}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return null;
            }
            var op = new AsyncOperation();
            var data = new SceneData { name = r.name, path = r.path, buildIndex = r.buildIndex };
            s_Loaded.Add(data);
            void Activate()
            {
                DoLoad(r, mode, data);
                op.Complete();
            }
            // Loads on the next frame; waits at 0.9 while scene activation is not allowed.
            s_Pending.Add(() =>
            {
                op.m_Progress = 0.9f;
                if (op.allowSceneActivation) s_Pending.Add(Activate);
                else op.m_OnActivationAllowed = () => s_Pending.Add(Activate);
            });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadAsync(s_Loaded.FirstOrDefault(s => s.name == sceneName || s.path == sceneName));
        /// <summary>
        /// The options are ignored in this stub, so UnloadAllEmbeddedSceneObjects has no effect,
        /// unlike Unity, which honours it.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName, UnloadSceneOptions options) => UnloadSceneAsync(sceneName);
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) => UnloadAsync(s_Loaded.FirstOrDefault(s => s.buildIndex == sceneBuildIndex));
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex, UnloadSceneOptions options) => UnloadSceneAsync(sceneBuildIndex);
        public static AsyncOperation UnloadSceneAsync(Scene scene) => UnloadAsync(scene.Data);
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) => UnloadAsync(scene.Data);

        static AsyncOperation UnloadAsync(SceneData d)
        {
            if (d == null || !d.isLoaded || s_Loaded.Count(s => s.isLoaded) <= 1)
            {
                Debug.LogError("Scene to unload is invalid or is the last loaded scene.");
                return null;
            }
            var op = new AsyncOperation();
            s_Pending.Add(() =>
            {
                Unload(d);
                if (s_Active == null && s_Loaded.Count > 0) SetActiveScene(new Scene(s_Loaded[0]));
                op.Complete();
            });
            return op;
        }

        /// <summary>
        /// In this stub, both overloads only queue the unload for the next ProcessPending and
        /// always return true. They do so even for an invalid scene or the last loaded one, where
        /// only an error is logged. Unity's UnloadScene instead unloads at once and returns whether
        /// it succeeded.
        /// </summary>
        [Obsolete("Use SceneManager.UnloadSceneAsync.")]
        public static bool UnloadScene(string sceneName) { UnloadSceneAsync(sceneName); return true; }
        [Obsolete("Use SceneManager.UnloadSceneAsync.")]
        public static bool UnloadScene(Scene scene) { UnloadSceneAsync(scene); return true; }
    }

    /// <summary>
    /// Empty in this stub, unlike Unity, where SceneUtility offers GetScenePathByBuildIndex and
    /// GetBuildIndexByScenePath.
    /// </summary>
    public static class SceneUtility
    {
    }
}
