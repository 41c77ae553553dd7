// Stand-in for the Unity engine (UnityEngine.AssetBundle, AssetBundleRequest, AssetBundleCreateRequest,
// AssetBundleManifest): not the engine; no bundle file format is read. A bundle is found by the path (or URL) that
// code registered it under (AssetBundle.Register: the stand-in's own call, for the player and tests); any other
// file or byte array gives null, as an unreadable archive does. Loads from a bundle finish at once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// A registered bundle can be open only once at a time. Open marks it as loaded and refuses it
    /// again, logging an error, until Unload removes it. Every create or load request is completed
    /// before it is returned.
    /// </summary>
    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets.Length > 0 ? allAssets[0] : null;
        public Object[] allAssets { get; internal set; } = Array.Empty<Object>();
    }

    public class AssetBundleManifest : Object
    {
        private readonly Dictionary<string, string[]> _dependencies = new Dictionary<string, string[]>();

        /// <summary>Stand-in only: the bundles and the bundles each one depends on.</summary>
        public AssetBundleManifest(IDictionary<string, string[]> dependencies = null)
        {
            if (dependencies != null)
                foreach (var pair in dependencies) _dependencies[pair.Key] = pair.Value ?? Array.Empty<string>();
        }

        public string[] GetAllAssetBundles() => _dependencies.Keys.ToArray();

        public string[] GetAllDependencies(string assetBundleName)
        {
            var all = new List<string>();
            var pending = new Stack<string>(GetDirectDependencies(assetBundleName));
            while (pending.Count > 0)
            {
                string next = pending.Pop();
                if (all.Contains(next)) continue;
                all.Add(next);
                foreach (string d in GetDirectDependencies(next)) pending.Push(d);
            }
            return all.ToArray();
        }

        public string[] GetDirectDependencies(string assetBundleName)
            => assetBundleName != null && _dependencies.TryGetValue(assetBundleName, out var d) ? d : Array.Empty<string>();
    }

    public class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> s_Registered = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<AssetBundle> s_Loaded = new HashSet<AssetBundle>();

        private readonly List<Object> _assets;
        private readonly string[] _scenePaths;

        private AssetBundle(string bundleName, IEnumerable<Object> assets, string[] scenePaths)
        {
            name = bundleName;
            _assets = assets?.Where(a => a != null).ToList() ?? new List<Object>();
            _scenePaths = scenePaths ?? Array.Empty<string>();
        }

        /// <summary>Stand-in only: makes a bundle of these assets (or these scenes) loadable from a path or URL.</summary>
        public static AssetBundle Register(string path, IEnumerable<Object> assets, params string[] scenePaths)
        {
            var bundle = new AssetBundle(System.IO.Path.GetFileName(path), assets, scenePaths);
            s_Registered[path] = bundle;
            return bundle;
        }

        internal static bool IsRegistered(string pathOrUrl) => pathOrUrl != null && s_Registered.ContainsKey(pathOrUrl);

        internal static AssetBundle Open(string pathOrUrl)
        {
            if (pathOrUrl == null || !s_Registered.TryGetValue(pathOrUrl, out AssetBundle bundle)) return null;
            if (s_Loaded.Contains(bundle))
            {
                Debug.LogError($"The AssetBundle '{pathOrUrl}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            s_Loaded.Add(bundle);
            return bundle;
        }

        public bool isStreamedSceneAssetBundle => _scenePaths.Length > 0;

        public static AssetBundle LoadFromFile(string path)
        {
            AssetBundle bundle = Open(path);
            if (bundle == null) Debug.LogError($"Unable to open archive file: {path}");
            return bundle;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.Complete();
            return request;
        }

        /// <summary>No bundle's bytes can be read here: null.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            Debug.LogError("Unable to read header from archive file in memory");
            return null;
        }

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary)
        {
            var request = new AssetBundleCreateRequest { assetBundle = LoadFromMemory(binary) };
            request.Complete();
            return request;
        }

        public string[] GetAllScenePaths() => (string[])_scenePaths.Clone();

        /// <summary>
        /// Returns each asset's name in lower case, unlike Unity, which returns the lowercased
        /// asset paths the bundle was built from.
        /// </summary>
        public string[] GetAllAssetNames() => _assets.Select(a => a.name.ToLowerInvariant()).ToArray();

        public bool Contains(string name) => Find(name) != null;

        public T LoadAsset<T>(string name) where T : Object => Find(name) as T;

        public Object LoadAsset(string name) => Find(name);

        public AssetBundleRequest LoadAllAssetsAsync() => Request(_assets);

        public AssetBundleRequest LoadAllAssetsAsync<T>() => Request(_assets.Where(a => a is T));

        public AssetBundleRequest LoadAssetAsync<T>(string name) => Request(_assets.Where(a => a is T && Matches(a, name)).Take(1));

        public AssetBundleRequest LoadAssetWithSubAssetsAsync(string name) => Request(_assets.Where(a => Matches(a, name)));

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_Loaded.Remove(this);
            if (unloadAllLoadedObjects)
                foreach (Object asset in _assets) if (asset != null) DestroyImmediate(asset, true);
        }

        private Object Find(string name) => _assets.FirstOrDefault(a => Matches(a, name));

        private static bool Matches(Object asset, string name)
            => asset != null && name != null
               && (string.Equals(asset.name, name, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(asset.name, System.IO.Path.GetFileNameWithoutExtension(name), StringComparison.OrdinalIgnoreCase));

        private static AssetBundleRequest Request(IEnumerable<Object> assets)
        {
            var request = new AssetBundleRequest { allAssets = assets.ToArray() };
            request.Complete();
            return request;
        }
    }
}
