// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets.Addressables): not the package; no
// content catalog or bundle is read. Assets and scenes are found in a plain registry that code fills
// (RegisterAsset, RegisterScene: the stand-in's own calls, for the player and tests). A load of a key nothing was
// registered under fails with InvalidKeyException; a scene key that was not registered is taken as the scene's
// name and handed on to the engine stand-in's SceneManager. An asset's load or instantiation completes on a later frame
// than the call's, as the package's do (or when waited for).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public enum MergeMode
        {
            None = 0,
            UseFirst = 0,
            Union = 1,
            Intersection = 2,
        }

        private static readonly RegistryLocator s_Registry = new RegistryLocator();
        private static readonly Dictionary<GameObject, AsyncOperationHandle<GameObject>> s_Instances = new Dictionary<GameObject, AsyncOperationHandle<GameObject>>();

        public static IEnumerable<IResourceLocator> ResourceLocators { get { yield return s_Registry; } }

        // ---- The stand-in's registry (not in the package) ----

        /// <summary>Registers an asset under a key (an address or a GUID) and under each of its labels.</summary>
        public static void RegisterAsset(object key, object asset, params string[] labels)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            s_Registry.Add(key, asset, asset?.GetType() ?? typeof(object), labels);
        }

        /// <summary>Registers the engine scene that a scene key loads.</summary>
        public static void RegisterScene(object key, string sceneName, params string[] labels)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            s_Registry.Add(key, sceneName, typeof(SceneInstance), labels);
        }

        /// <summary>Forgets every registered asset and scene.</summary>
        public static void ClearRegistry() => s_Registry.Clear();

        // ---- Loads ----

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            key = EvaluateKey(key);
            var state = new OperationState<TObject>($"LoadAssetAsync<{typeof(TObject).Name}>({key})");
            Defer(state, () =>
            {
                if (key != null && s_Registry.TryGetAsset(key, typeof(TObject), out object asset))
                    state.Succeed((TObject)asset);
                else
                    state.Fail(new InvalidKeyException(key, typeof(TObject)));
            });
            return new AsyncOperationHandle<TObject>(state, state.Version);
        }

        /// <summary>
        /// The location's PrimaryKey is looked up again in the registry, so the location's
        /// InternalId and provider are not used. The package loads straight from the location.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location)
            => LoadAssetAsync<TObject>((object)location?.PrimaryKey);

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            key = EvaluateKey(key);
            var state = new OperationState<IList<IResourceLocation>>($"LoadResourceLocationsAsync({key})");
            s_Registry.Locate(key, type, out IList<IResourceLocation> locations);
            state.Succeed(locations ?? new List<IResourceLocation>());
            return new AsyncOperationHandle<IList<IResourceLocation>>(state, state.Version);
        }

        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(IEnumerable keys, MergeMode mode, Type type = null)
        {
            var state = new OperationState<IList<IResourceLocation>>("LoadResourceLocationsAsync(keys)");
            List<IResourceLocation> merged = null;
            foreach (object rawKey in keys)
            {
                s_Registry.Locate(EvaluateKey(rawKey), type, out IList<IResourceLocation> found);
                var list = found ?? new List<IResourceLocation>();
                // UseFirst stops after the first key even when that key found nothing, which
                // leaves the result empty. The package instead takes the first key that has any
                // locations.
                if (merged == null) { merged = new List<IResourceLocation>(list); if (mode == MergeMode.UseFirst) break; }
                else if (mode == MergeMode.Union) merged.AddRange(list.Where(l => !merged.Contains(l)));
                else if (mode == MergeMode.Intersection) merged.RemoveAll(l => !list.Contains(l));
            }
            state.Succeed(merged ?? new List<IResourceLocation>());
            return new AsyncOperationHandle<IList<IResourceLocation>>(state, state.Version);
        }

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Transform parent = null, bool instantiateInWorldSpace = false, bool trackHandle = true)
            => Instantiate(key, prefab => Object.Instantiate(prefab, parent, instantiateInWorldSpace));

        public static AsyncOperationHandle<GameObject> InstantiateAsync(object key, Vector3 position, Quaternion rotation, Transform parent = null, bool trackHandle = true)
            => Instantiate(key, prefab => Object.Instantiate(prefab, position, rotation, parent));

        private static AsyncOperationHandle<GameObject> Instantiate(object key, Func<GameObject, GameObject> instantiate)
        {
            key = EvaluateKey(key);
            var state = new OperationState<GameObject>($"InstantiateAsync({key})");
            var handle = new AsyncOperationHandle<GameObject>(state, state.Version);
            Defer(state, () =>
            {
                if (key != null && s_Registry.TryGetAsset(key, typeof(GameObject), out object asset))
                {
                    GameObject instance = instantiate((GameObject)asset);
                    // Every instance is tracked here, whatever trackHandle was. In the package, an
                    // instance made with trackHandle false cannot be released through
                    // ReleaseInstance(GameObject), which returns false for it.
                    s_Instances[instance] = handle;
                    state.OnRelease = () => { s_Instances.Remove(instance); if (instance != null) Object.Destroy(instance); };
                    state.Succeed(instance);
                }
                else
                {
                    state.Fail(new InvalidKeyException(key, typeof(GameObject)));
                }
            });
            return handle;
        }

        /// <summary>As the package completes a load: on a later frame than the call's (the main thread's delayed tasks of
        /// the next frame), or at once when the caller waits for it (WaitForCompletion). Off the frame loop (no main-thread
        /// context), at once.</summary>
        private static void Defer(OperationState state, Action complete)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            bool done = false;
            void Complete() { if (done) return; done = true; state.ForceCompletion = null; complete(); }
            state.ForceCompletion = Complete;
            if (context == null) { Complete(); return; }
            int frame = Time.frameCount;
            void Run(object _) { if (Time.frameCount == frame) context.Post(Run, null); else Complete(); }
            context.Post(Run, null);
        }

        /// <summary>Destroys an instance made by InstantiateAsync; false for any other object.</summary>
        public static bool ReleaseInstance(GameObject instance)
        {
            if (instance is null || !s_Instances.TryGetValue(instance, out var handle)) return false;
            handle.Release();
            return true;
        }

        public static bool ReleaseInstance(AsyncOperationHandle<GameObject> handle)
        {
            if (!handle.IsValid()) return false;
            handle.Release();
            return true;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();

        public static void Release(AsyncOperationHandle handle) => handle.Release();

        // ---- Scenes ----

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100)
        {
            key = EvaluateKey(key);
            var state = new OperationState<SceneInstance>($"LoadSceneAsync({key})");
            string sceneName = s_Registry.TryGetAsset(key, typeof(SceneInstance), out object registered) ? (string)registered : key as string;
            // priority is never used here. The package passes it on to the scene load operation.
            AsyncOperation operation = string.IsNullOrEmpty(sceneName) ? null : SceneManager.LoadSceneAsync(sceneName, loadMode);
            if (operation == null)
            {
                state.Fail(new InvalidKeyException(key, typeof(SceneInstance)));
            }
            else
            {
                operation.allowSceneActivation = activateOnLoad;
                state.ProgressSource = () => operation.progress;
                void Done(AsyncOperation _) => state.Succeed(new SceneInstance { Scene = SceneManager.GetSceneByName(sceneName), m_Operation = operation });
                if (operation.isDone) Done(operation);
                else operation.completed += Done;
            }
            return new AsyncOperationHandle<SceneInstance>(state, state.Version);
        }

        /// <summary>
        /// autoReleaseHandle has no effect in this overload, and the returned handle stays valid
        /// after the unload completes. The package releases that handle by itself on completion
        /// when the flag is true.
        /// </summary>
        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(SceneInstance scene, bool autoReleaseHandle = true)
        {
            var state = new OperationState<SceneInstance>($"UnloadSceneAsync({scene.Scene.name})");
            AsyncOperation operation = scene.Scene.IsValid() ? SceneManager.UnloadSceneAsync(scene.Scene) : null;
            if (operation == null)
            {
                state.Fail(new ArgumentException($"The scene '{scene.Scene.name}' is not loaded"));
            }
            else
            {
                state.ProgressSource = () => operation.progress;
                if (operation.isDone) state.Succeed(scene);
                else operation.completed += _ => state.Succeed(scene);
            }
            return new AsyncOperationHandle<SceneInstance>(state, state.Version);
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            SceneInstance scene = handle.Result;
            if (autoReleaseHandle) handle.Release();
            return UnloadSceneAsync(scene, autoReleaseHandle);
        }

        private static object EvaluateKey(object key) => key is IKeyEvaluator evaluator ? evaluator.RuntimeKey : key;

        /// <summary>The registry: each entry is found under its key and its labels.</summary>
        private sealed class RegistryLocator : IResourceLocator
        {
            private sealed class Entry
            {
                public object Asset;
                public ResourceLocationBase Location;
            }

            private readonly Dictionary<object, List<Entry>> _byKey = new Dictionary<object, List<Entry>>();

            public string LocatorId => "StandInRegistry";
            public IEnumerable<object> Keys => _byKey.Keys;

            public void Add(object key, object asset, Type type, string[] labels)
            {
                string primaryKey = key.ToString();
                var entry = new Entry
                {
                    Asset = asset,
                    Location = new ResourceLocationBase(primaryKey, primaryKey, "StandInRegistry", type) { Data = asset },
                };
                Remove(key);
                AddUnder(key, entry);
                if (labels != null)
                    foreach (string label in labels)
                        if (!string.IsNullOrEmpty(label)) AddUnder(label, entry);
            }

            private void Remove(object key)
            {
                if (!_byKey.TryGetValue(key, out var old)) return;
                var gone = old.Where(e => Equals(e.Location.PrimaryKey, key.ToString())).ToList();
                foreach (var list in _byKey.Values) list.RemoveAll(gone.Contains);
                foreach (var empty in _byKey.Where(p => p.Value.Count == 0).Select(p => p.Key).ToList()) _byKey.Remove(empty);
            }

            private void AddUnder(object key, Entry entry)
            {
                if (!_byKey.TryGetValue(key, out var list)) _byKey[key] = list = new List<Entry>();
                list.Add(entry);
            }

            public void Clear() => _byKey.Clear();

            private static bool Fits(Entry entry, Type type)
                => type == null || type == typeof(object) || type.IsAssignableFrom(entry.Location.ResourceType);

            public bool TryGetAsset(object key, Type type, out object asset)
            {
                asset = null;
                if (key == null || !_byKey.TryGetValue(key, out var list)) return false;
                Entry entry = list.FirstOrDefault(e => Fits(e, type));
                if (entry == null) return false;
                asset = entry.Asset;
                return true;
            }

            public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
            {
                locations = null;
                if (key == null || !_byKey.TryGetValue(key, out var list)) return false;
                var found = list.Where(e => Fits(e, type)).Select(e => (IResourceLocation)e.Location).ToList();
                if (found.Count == 0) return false;
                locations = found;
                return true;
            }
        }
    }
}
