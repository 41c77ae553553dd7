using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Common
{
    public class IAsyncResourceManager : ScriptableObject
    {
        public static string AsyncResourceManagerResourceFilePath = "Singletons/Singleton_AsyncResourceManager";
        private const int _nbMaxFramesToRemoveUnusedResources = 30;
        [SerializeField] [HideInInspector] private bool _enableLog;
        //Load info
        [SerializeField] [HideInInspector] private uint _assetBundlesVersion = 1;
        [SerializeField] [HideInInspector] private string _manifestName = "AssetBundles";
        [SerializeField] [HideInInspector] private string _assetBundlesPath = "AssetBundles";
        [SerializeField] [HideInInspector] private string _platformsFolder = "Platforms";
        [SerializeField] [HideInInspector] private bool _useWWW;


        [SerializeField] [HideInInspector] private bool _loadFromCache;
        [SerializeField] private bool _simulateAssetBundle;

        [SerializeField] private BuildMode _buildMode;
        [SerializeField] [HideInInspector] private BuildMode _oldBuildMode;
        [SerializeField] private bool _deterministicAssetBundle;
        [SerializeField] private AssetBundleCompressionMode _assetBundleCompression;

        [SerializeField] private List<string> _noFullAssetBundlesExcludeAssetBundles = new List<string>();
        [SerializeField] private List<string> _noFullAssetBundlesIncludeAssetBundles = new List<string>();

        [SerializeField] private List<ExcludeAssetBundlesBuildTarget> _excludeAssetBundleByBuildTarget =
            new List<ExcludeAssetBundlesBuildTarget>();

        [SerializeField] private string[] _levelPrefixs;

        private Dictionary<string, AsyncResource> _resourcesMap = new Dictionary<string, AsyncResource>();
        private List<AsyncResource> _resources = new List<AsyncResource>();
        private HashSet<string> _isDependency = new HashSet<string>();

        private static IAsyncResourceManager _instance;
        public static IAsyncResourceManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = Resources.Load(AsyncResourceManagerResourceFilePath) as IAsyncResourceManager;
                }
                return _instance;
            }
        }

        public static bool HasInstance { get { return _instance != null; } }

        private Action<List<string>> _resourceRemovedEvent;
        public event Action<List<string>> ResourceRemoved
        {
            add
            {
                _resourceRemovedEvent -= value;
                _resourceRemovedEvent += value;
            }
            remove
            {
                _resourceRemovedEvent -= value;
            }
        }

        List<string> _removedResourcesPaths = new List<string>();

        private bool _loadingManifest;
        private AssetBundleManifest _manifest;
        private HashSet<string> _allBundlesTags;

        private static float _timeSinceLastResourceCheckDebug = 60;

        public static IEnumerator WaitLoaded(GameObject gameObject)
        {
            AsyncRefContainer[] containers = gameObject.GetComponentsInChildren<AsyncRefContainer>(true);
            foreach(AsyncRefContainer container in containers)
            {
                foreach (IAsyncRef asyncRef in container.ResourceRefs)
                {
                    CoroutineManager.Start(asyncRef.LoadAsync());
                }
            }
            bool loadingResource = false;
            do
            {
                loadingResource = false;
                foreach(AsyncRefContainer container in containers)
                {
                    foreach (IAsyncRef asyncRef in container.ResourceRefs)
                    {
                        if(asyncRef.Resource == null || asyncRef.Resource.Status == AsyncResourceStatus.Loading)
                        {
                            loadingResource = true;
                            yield return null;
                        }
                    }
                }
            }
            while(loadingResource);
            yield return null;
        }

        public static void RemoveUnusedResources()
        {
            if (HasInstance)
            {
                Instance.RemoveUnusedResources(0.1f, true);
            }
        }

        public bool EnableLog
        {
            get { return _enableLog; }
            set { _enableLog = value; }
        }

        public uint AssetBundlesVersion
        {
            get { return _assetBundlesVersion; }
            set { _assetBundlesVersion = value; }
        }

        public bool UseWWW
        {
#if PLATFORM_IOS || UNITY_EDITOR_OSX || PLATFORM_ANDROID || UNITY_IOS || UNITY_ANDROID
            get { return false; }
#else
            get { return _useWWW; }
#endif
            set { _useWWW = value; }
        }

        public bool LoadFromCache
        {
            get { return _loadFromCache; }
            set { _loadFromCache = value; }
        }

        public string ManifestName
        {
            get { return _manifestName; }
            set { _manifestName = value; }
        }

        public string AssetBundlesPath
        {
            get { return _assetBundlesPath; }
            set { _assetBundlesPath = value; }
        }

        public string PlatformsFolder
        {
            get { return _platformsFolder; }
            set { _platformsFolder = value; }
        }
        [HideInInspector]
        public AssetBundleManifest Manifest { get { return _manifest; } set { _manifest = value; } }

        public bool LoadingManifest { get { return _loadingManifest; } }

        public bool FullAssetBundlesActivated { get { return IsFullAssetBundlesActivated(); } }
        [HideInInspector]
        public string[] LevelPrefixs { get { return _levelPrefixs; } }

        public AssetBundleCompressionMode AssetBundleCompression { get { return _assetBundleCompression; } }

        public bool AreBundleTagsRetrieved { get { return _allBundlesTags != null; } }

        public IEnumerator LoadManifest()
        {
            if (_loadingManifest)
            {
                while (_loadingManifest)
                {
                    yield return null;
                }
                yield break;
            }

            if (_enableLog)
            {
                Debug.Log("Begin load asset bundle manifest");
            }

            _loadingManifest = true;

            string bundleUrl = GetResourceUrl(ManifestName, UseWWW);

            AssetBundle bundle = null;
            if (!UseWWW)
            {
                bundle = AssetBundle.LoadFromFile(bundleUrl);
                if (bundle == null)
                {
                    Debug.Log("Failed to load AssetBundle!");
                }
            }
            else
            {
                using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle(bundleUrl))
                {
                    yield return uwr.SendWebRequest();
                    if (uwr.result == UnityWebRequest.Result.Success)
                    {
                        bundle = DownloadHandlerAssetBundle.GetContent(uwr);
                    }
                    else
                    {
                        Debug.Log("Failed to load AssetBundle!");
                    }
                }
            }
            if (bundle != null)
            {
                yield return LoadManifestFromBundle(bundle);
            }

            if (_enableLog)
            {
                Debug.Log("End load asset bundle manifest");
            }

            _loadingManifest = false;
        }

        public bool HasResource(string filePath)
        {
            return _resourcesMap.ContainsKey(filePath);
        }

        public AsyncResource GetExistingResource(string filePath)
        {
            AsyncResource result;
            if(!_resourcesMap.TryGetValue(filePath, out result))
            {
                return null;
            }
            return result;
        }

        public bool HasBundle(string bundleTag)
        {
            return AreBundleTagsRetrieved ? bundleTag != string.Empty && _allBundlesTags.Contains(Path.GetFullPath(bundleTag.ToLower())) : false;
        }

        public virtual bool PrefabizedLevel()
        {
            return _buildMode == BuildMode.FullAssetBundleLevelPrefabized;
        }

        public virtual bool DeterministicAssetBundle()
        {
            return _deterministicAssetBundle;
        }

        public BuildMode GetBuildMode()
        {
            return _buildMode;
        }

        //Helper methods

        public virtual string GetResourceUrlPrefix()
        {
            RuntimePlatform platform = Application.platform;
            switch (platform)
            {
                case RuntimePlatform.WindowsEditor:
                    return "file://";
                case RuntimePlatform.WindowsPlayer:
                    return "file://";
                case RuntimePlatform.OSXEditor:
                    return "file://";
                case RuntimePlatform.OSXPlayer:
                    return "file://";
                case RuntimePlatform.Android:
                    return "";
                case RuntimePlatform.XboxOne:
                    return "";
                case RuntimePlatform.PS4:
                    return "";
                case RuntimePlatform.IPhonePlayer:
                    return "file://";
                case RuntimePlatform.tvOS:
                    return "file://";
            }
            return "";
        }

        public virtual string GetPlatformFolder(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    return "Windows";
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return "OSX";
                case RuntimePlatform.Android:
                    return "Android";
                case RuntimePlatform.XboxOne:
                    return "XboxOne";
                case RuntimePlatform.PS4:
                    return "PS4";
                case RuntimePlatform.IPhonePlayer:
                case RuntimePlatform.tvOS:
                    return "IPhone";
            }
            return "NotImplemented"; // Should never happend!
        }

        public virtual string GetResourceUrl(string resourceFilePath, bool useWWW)
        {
            string assetBundlesFullPath = Path.Combine(Application.streamingAssetsPath, GetPlatformBundlesPath());

            string resourceUrl = Path.Combine(assetBundlesFullPath, resourceFilePath);
            
            if (useWWW)
            {
                resourceUrl = GetResourceUrlPrefix() + resourceUrl;
            }

            return resourceUrl;
        }

        public virtual string GetPlatformBundlesPath()
        {
            RuntimePlatform platform = Application.platform;

            return Path.Combine(Path.Combine(PlatformsFolder,GetPlatformFolder(platform)), AssetBundlesPath);
        }

        private IEnumerator LoadManifestFromBundle(AssetBundle assetBundle)
        {
            AssetBundleRequest request = assetBundle.LoadAllAssetsAsync<AssetBundleManifest>();
            while(request == null)
            {
                yield return null;
                request = assetBundle.LoadAllAssetsAsync<AssetBundleManifest>();
            }
            while (!request.isDone)
            {
                yield return null;
            }
            _manifest = request.allAssets[0] as AssetBundleManifest;

            string[] bundles = _manifest.GetAllAssetBundles();
            _allBundlesTags = new HashSet<string>();
            for(int i = 0; i < bundles.Length;++i)
            {
                string bundle = bundles[i];
                string[] dependencies = _manifest.GetAllDependencies(bundle);
                for(int j = 0; j < dependencies.Length;++j)
                {
                    _isDependency.Add(dependencies[j].ToLower());
                }

                _allBundlesTags.Add(Path.GetFullPath(bundle));
            }

            assetBundle.Unload(false);
        }

        public void RemoveAllResources()
        {
            _removedResourcesPaths.Clear();
            for (int iResource = _resources.Count - 1; iResource >= 0; --iResource)
            {
                RemoveResource(_resources[iResource].FilePath);
            }
            if (_resourceRemovedEvent != null && _removedResourcesPaths.Count > 0)
            {
                _resourceRemovedEvent(_removedResourcesPaths);
            }
        }

        public void RemoveUnusedResources(float unusedTime, bool firstResource = true)
        {
            _removedResourcesPaths.Clear();
            for (int iResource = 0; iResource < _resources.Count; ++iResource)
            {
                AsyncResource resource = _resources[iResource];
                resource._RemoveInvalidReferences();
                if (resource.Status != AsyncResourceStatus.Loading && !resource._HasReferences())
                {
                    bool removed = false;
                    if (unusedTime <= Mathf.Epsilon || Time.fixedTime - resource._UnrefTime >= unusedTime)
                    {
                        removed = RemoveResource(resource.FilePath);
                    }
                    if(firstResource)
                    {
                        break;
                    }
                    else if (removed)
                    {
                        --iResource;
                    }
                }
            }
            if (_resourceRemovedEvent != null && _removedResourcesPaths.Count > 0)
            {
                _resourceRemovedEvent(_removedResourcesPaths);
            }
        }

        public void RemoveAllUnusedResources()
        {
            RemoveUnusedResources(0, false);
        }

        protected virtual void OnEnable()
        {
            SceneUpdateManager.UpdateEvent += IAsyncResourceManager.RemoveUnusedResources;
        }

        protected virtual void OnDestroy()
        {
            SceneUpdateManager.UpdateEvent -= IAsyncResourceManager.RemoveUnusedResources;
        }

        private IEnumerator LoadResourceAsyncCoroutine(AsyncResource resource, bool noDependency = false)
        {
            if (resource.AssetBundle != null)
            {
                Debug.LogError("AssetBundle is not null");
            }

            if (string.IsNullOrEmpty(resource.FilePath))
            {
                resource.Reset();
                yield break;
            }

            resource._SetStatus(AsyncResourceStatus.Loading);

            if (_manifest == null)
            {
                yield return LoadManifest();
            }

            if(!noDependency)
            {
                yield return LoadDependencies(resource);
            }

            string filePath = resource.FilePath.ToLower();

            yield return PreLoadResource(resource);

            if (_enableLog) { Debug.Log("Begin load asset bundle : " + filePath); }

            bool useWWW = UseWWW;

            string bundleUrl = GetResourceUrl(filePath, useWWW);
            string bundleName = Path.GetFileNameWithoutExtension(bundleUrl);
            AssetBundle assetBundle = null;
            string[] allAssetBundleNames = null;
            if (resource.AssetBundle != null)
            {
                assetBundle = resource.AssetBundle;
            }
            else
            if (useWWW)
            {
                using (UnityWebRequest uwr = UnityWebRequestAssetBundle.GetAssetBundle(bundleUrl, _assetBundlesVersion))
                {
                    yield return uwr.SendWebRequest();
                    if (uwr.result == UnityWebRequest.Result.ConnectionError || uwr.result == UnityWebRequest.Result.ProtocolError)
                    {
                        Debug.LogError(bundleUrl + "  -"+ uwr.error+": " + Application.platform.ToString());
                        resource._SetStatus(AsyncResourceStatus.LoadingFailed);
                        yield break;
                    }
                    else
                    {
                        assetBundle = DownloadHandlerAssetBundle.GetContent(uwr);
                    }
                }
            }
            else
            {
                AssetBundleCreateRequest createRequest = LoadAssetBundleFromFileAsync(resource, bundleUrl);
                if(createRequest != null)
                {
                    yield return createRequest;
                    assetBundle = createRequest.assetBundle;
                }
            }
            if (assetBundle == null)
            {
                Debug.LogError("AssetBundle is null: " + bundleUrl);
                resource._SetStatus(AsyncResourceStatus.LoadingFailed);
                yield break;
            }
            else
            {
                allAssetBundleNames = assetBundle.GetAllAssetNames();
            }
            bool isLeaf = true;
            if(resource.IsLevel)
            {
                yield return LoadLevelFromAssetBundle(assetBundle, resource, bundleName);

                resource._SetStatus(AsyncResourceStatus.Loaded);
                if (_enableLog) { Debug.Log("loaded asset bundle level: " + resource.FilePath); }
            }
            else if (allAssetBundleNames.Length == 1)
            {
                UnityEngine.Object asset = null;
                AssetBundleRequest assetBundleRequest;
                assetBundleRequest = assetBundle.LoadAssetWithSubAssetsAsync(bundleName);
                yield return assetBundleRequest;

                asset = assetBundleRequest.asset;
                UnityEngine.Object[] loadedAssets = assetBundleRequest.allAssets;

                if (_enableLog) { Debug.Log("Loaded asset bundle: " + bundleUrl + " : "); }
                resource._SetAssets(loadedAssets);
                resource._SetAsset(asset);
                resource._SetAssetBundle(assetBundle);
                resource._SetStatus(AsyncResourceStatus.Loaded);
            }
            else
            {
                resource._SetAssetBundle(assetBundle);
                resource._SetStatus(AsyncResourceStatus.Loaded);
                isLeaf = false;
            }
            PostLoadResource(resource, isLeaf);
        }

        private IEnumerator LoadLevelFromAssetBundle(AssetBundle assetBundle, AsyncResource resource, string bundleName)
        {
            if(!assetBundle.isStreamedSceneAssetBundle)
            {
                AssetBundleRequest assetBundleRequest;
                assetBundleRequest = assetBundle.LoadAssetWithSubAssetsAsync(bundleName);
                yield return assetBundleRequest;
                resource._SetAsset(assetBundleRequest.asset);
            }
            resource._SetAssetBundle(assetBundle);
        }

        internal IEnumerator LoadReferenceAsyncCoroutine(IAsyncRef reference)
        {
            AsyncResource previousResource = reference.Resource;
            AsyncResource resource = _GetResource(reference.FilePath);
            if(resource != previousResource)
            {
                resource._AddReference(reference);
                resource.IsLevel = reference.IsLevel;
                reference._SetResource(resource);
            }
            while (resource.Status == AsyncResourceStatus.Loading)
            {
                yield return null;
            }
            if(reference.PersistantResource)
            {
                resource.Persistant = true;
            }
            if (resource.Status == AsyncResourceStatus.NotLoaded)
            {
                resource._SetStatus(AsyncResourceStatus.Loading);
                yield return LoadResourceAsyncCoroutine(resource, reference.NoDependency);
            }
            if (resource != previousResource)
            {
                if (reference.Resource != null)
                {
                    reference._FireLoadedEvent();
                }
                if (previousResource != null)
                {
                    previousResource._RemoveReference(reference);
                }
            }
        }

        private IEnumerator LoadDependencies(AsyncResource resource)
        {
            string filePath = resource.FilePath.ToLower();

            string[] dependencies = _manifest.GetAllDependencies(filePath);
            AsyncResource[] dependenciesResources = new AsyncResource[dependencies.Length];

            for (int iDep = 0; iDep < dependencies.Length; ++iDep)
            {
                string dependency = dependencies[iDep];

                IAsyncRef dependencyRef = new IAsyncRef(true);
                dependencyRef.FilePath = dependency;
                resource.ParentRefs.Add(dependencyRef);
                CoroutineManager.Start(dependencyRef.LoadAsync());
                dependenciesResources[iDep] = dependencyRef.Resource;
            }
            bool loading = false;
            do
            {
                loading = false;
                for (int iDep = 0; iDep < dependenciesResources.Length; ++iDep)
                {
                    AsyncResource dependencyResource = dependenciesResources[iDep];
                    if (dependencyResource != null && dependencyResource.Status == AsyncResourceStatus.Loading)
                    {
                        loading = true;
                        break;
                    }
                }
                if (loading)
                {
                    yield return null;
                }
            } while (loading);
        }

        protected virtual IEnumerator PreLoadResource(AsyncResource resource)
        {
            yield break;
        }

        protected virtual void PostLoadResource(AsyncResource resource, bool isLeaf)
        {
        }

        protected virtual AssetBundleCreateRequest LoadAssetBundleFromFileAsync(AsyncResource resource, string bundleUrl)
        {
            return AssetBundle.LoadFromFileAsync(bundleUrl); 
        }

        protected virtual AssetBundle LoadAssetBundleFromFile(AsyncResource resource, string bundleUrl)
        {
            return AssetBundle.LoadFromFile(bundleUrl);
        }

        private AsyncResource _GetResource(string filePath)
        {
            AsyncResource resource;
            if (!_resourcesMap.TryGetValue(filePath, out resource))
            {
                resource = new AsyncResource(filePath);
                _resourcesMap.Add(filePath, resource);
                _resources.Add(resource);
            }
            return resource;
        }

        protected virtual bool IsFullAssetBundlesActivated()
        {
            return _buildMode == BuildMode.FullAssetBundle || _buildMode == BuildMode.FullAssetBundleLevelPrefabized;
        }

        public enum BuildMode
        {
            Normal,
            FullAssetBundleLevelPrefabized,
            FullAssetBundle
        }

        public enum AssetBundleCompressionMode
        {
            None,
            LZMA,
            LZ4
        }

        private Action<AsyncResource> _preRemoveResourceEvent;
        public event Action<AsyncResource> PreRemoveResourceEvent
        {
            add
            {
                _preRemoveResourceEvent -= value;
                _preRemoveResourceEvent += value;
            }
            remove
            {
                _preRemoveResourceEvent -= value;
            }
        }

        private bool RemoveResource(string filePath)
        {
            AsyncResource resource;
            if (_resourcesMap.TryGetValue(filePath, out resource))
            {
                if (_enableLog) { Debug.Log("Unloaded asset bundle: " + filePath); }
                if (_preRemoveResourceEvent != null)
                {
                    _preRemoveResourceEvent(resource);
                }
                _removedResourcesPaths.Add(filePath);
                resource._Unload();
                _resourcesMap.Remove(filePath);
                _resources.Remove(resource);
                return true;
            }
            return false;
        }

        [System.Diagnostics.Conditional("DEBUG_RESOURCE_LOG")]
        public void UpdateCheckResourceLog()
        {
            _timeSinceLastResourceCheckDebug += Time.deltaTime;

            if (_timeSinceLastResourceCheckDebug > 60)
            {
                _timeSinceLastResourceCheckDebug -= 60;

                foreach (var resource in _resourcesMap)
                {
                    Logger.Log(this.GetType().Name, "Async Resource Key : " + resource.Key + " | Value : " + resource.Value.Name);
                }
            }
        }

        [Serializable]
        public class ExcludeAssetBundlesBuildTarget
        {
            [SerializeField]
            private RuntimePlatform _runtimePlatform = RuntimePlatform.IPhonePlayer;
            public RuntimePlatform RuntimePlatform { get { return _runtimePlatform; } set { _runtimePlatform = value; } }

            [SerializeField]
            private List<string> _assetBundlesPath = new List<string>();
            public List<string> AssetBundlesPath { get { return _assetBundlesPath; } }

            public bool CheckPath(string pathToCheck)
            {
                foreach (string path in _assetBundlesPath)
                {
                    if(pathToCheck.StartsWith(path))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
