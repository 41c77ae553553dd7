/*
 * Tracks one loadable resource identified by a file path: its load status, the AssetBundle it came
 * from, the assets loaded out of that bundle, and which IAsyncRef handles still point at it.
 * Handles are created through CreateNewRef and held only by WeakReference, so a handle its owner
 * drops can be garbage collected. _RemoveInvalidReferences prunes those dead entries, and whenever
 * a removal empties the list, the current Time.fixedTime is stored as the unreference time.
 * Loading and unloading are driven from outside through the internal setters and _Unload, which
 * releases the bundle differently for persistent resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Drasario.Common
{

    public class AsyncResource
    {
        private string _filePath      = string.Empty;
        /// <summary>
        /// Weak entries for each IAsyncRef bound to this resource; at most one entry per handle
        /// because _AddReference checks _FindReference first, but collected handles stay as dead
        /// entries until _RemoveInvalidReferences runs.
        /// </summary>
        private List<System.WeakReference> _references  = new List<System.WeakReference>();
        /// <summary>
        /// Exposed as-is through ParentRefs and cleared on _Unload; nothing in this class adds to
        /// it.
        /// </summary>
        private List<IAsyncRef> _parentRefs = new List<IAsyncRef>(); 
        private AsyncResourceStatus _status;
        private AssetBundle _assetBundle;
        /// <summary>
        /// Time.fixedTime at construction, and again each time a removal leaves _references empty;
        /// adding a reference does not reset it.
        /// </summary>
        private float   _unrefTime;
        private UnityEngine.Object[] _assets;
        private UnityEngine.Object _mainAsset;
        /// <summary>
        /// Chooses between Unload(false) and Unload(true) in _Unload; IAsyncRef.PersistantResource
        /// only ever turns it on.
        /// </summary>
        private bool    _persistant;
        private bool    _isLevel       = false;

        public static IAsyncResourceManager Manager { get { return IAsyncResourceManager.Instance; } }

        public AsyncResource(string filePath)
        {
            _filePath = filePath;
            _unrefTime = Time.fixedTime;
        }

        public IAsyncRef CreateNewRef()
        {
            // The handle's FilePath setter lowercases, so a resource path of "UI/Main" gives
            // "ui/main" on the handle.
            IAsyncRef newReference = new IAsyncRef();
            newReference.FilePath = _filePath;
            // Copied at creation only; later changes to IsLevel on either side are not propagated.
            newReference.IsLevel = _isLevel;
            newReference._SetResource(this);
            // Registers only a weak entry, so the caller must keep the returned handle alive for
            // it to count as a reference.
            _AddReference(newReference);
            return newReference;
        }

        public override string ToString()
        {
            return _filePath;
        }

        public bool HasAssetBundle()
        {
            return _assetBundle != null;
        }

        public string Name
        {
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// 이 리소스의 로딩 상태.
        /// </summary>
        public AsyncResourceStatus Status
        {
            get
            {
                return _status;
            }
        }

        public bool IsStreamedSceneAssetBundle()
        {
            // Uses UnityEngine.Object's bool conversion, which is false both for null and for a
            // bundle that has already been destroyed.
            if (AssetBundle)
            {
                return AssetBundle.isStreamedSceneAssetBundle;
            }
            return false;
        }

        /// <summary>
        /// 무조건 sceneAssetBundle
        /// LoadLevelAsync할 때, 해당 에셋 번들에 포함된 경로를 알아야할 경우 이 함수를 호출합니다.
        /// </summary>
        /// <returns></returns>
        public string GetFirstScenePathFromAssetBundle()
        {
            if (AssetBundle)
            {
                // Returns the first entry of GetAllScenePaths, or an empty string after logging an
                // error when there is no bundle or it holds no scenes.
                string[] scenePaths = AssetBundle.GetAllScenePaths();
                if (scenePaths.Length > 0)
                {
                    return scenePaths[0];
                }
                else
                {
                    Logger.LogError(GetType().Name, "No scene in the AssetBundle :" + AssetBundle.name);
                }
            }
            else
            {
                Logger.LogError(GetType().Name, "This resource has no assetBundle");
            }

            return string.Empty;
        }

        /// <summary>
        /// AssetBundle에 올려진 모든 Asset들을 asset 배열에 로드하며, 코루틴으로 로드됩니다.
        /// </summary>
        public IEnumerator LoadAllAssetsAsyncFromAssetBundle()
        {
            // A bundle must be set first; with no bundle this fails on the null AssetBundle.
            AssetBundleRequest request = AssetBundle.LoadAllAssetsAsync();
            // Yielding the AssetBundleRequest suspends the coroutine until Unity finishes the
            // load, so _assets is replaced only once allAssets is complete.
            yield return request;
            _assets = request.allAssets;
        }

        public AsyncLoadAssetRequest<T> LoadAllAssetsAsyncFromAssetBundle<T>() where T : UnityEngine.Object
        {
            // Same request type as LoadAssetAsyncFromAssetBundle, but with a null asset name in
            // place of a specific one.
            return new AsyncLoadAssetRequest<T>(this, null);
        }

        /// <summary>
        /// 에셋 번들로부터 애셋을 로드합니다.
        /// </summary>
        public T LoadAssetFromAssetBundle<T>(string assetName) where T : UnityEngine.Object
        {
            // Synchronous, unlike the other loaders, and does no null check on the bundle.
            return AssetBundle.LoadAsset<T>(assetName);
        }

        /// <summary>
        /// 에셋 번들로부터 애셋을 비동기로 로드합니다.
        /// </summary>
        public AsyncLoadAssetRequest<T> LoadAssetAsyncFromAssetBundle<T>(string assetName) where T : UnityEngine.Object
        {
            return new AsyncLoadAssetRequest<T>(this, assetName);
        }

        public bool AssetBundleContains(string assetName)
        {
            return AssetBundle.Contains(assetName);
        }

        /// <summary>
        /// 완료된 UnityWebRequest로부터 에셋 번들을 설정합니다.
        /// </summary>
        public void SetAssetBundle(UnityWebRequest unityWebRequest)
        {
            // A request that is null or still running leaves any previous bundle in place and only
            // logs.
            if (unityWebRequest != null && unityWebRequest.isDone == true)
            {
                // GetContent reads the bundle from the request's DownloadHandlerAssetBundle, so
                // the request must have been created with that handler.
                _assetBundle = DownloadHandlerAssetBundle.GetContent(unityWebRequest);
            }
            else
            {
                Logger.LogError(GetType().Name, "unityWebRequest is null or not finished");
            }
        }

        /// <summary>
        /// 로드된 에셋 번들을 반환합니다.
        /// </summary>
        internal AssetBundle AssetBundle
        {
            get
            {
                return _assetBundle;
            }
        }

        public bool Persistant
        {
            get
            {
                return _persistant;
            }
            internal set
            {
                _persistant = value;
            }
        }

        public string FilePath
        {
            get
            {
                return _filePath;
            }
        }

        internal float _UnrefTime
        { 
            get
            {
                return _unrefTime;
            }
        }

        /// <summary>
        /// Returns the live list, so callers that add or remove entries change this resource's
        /// state directly.
        /// </summary>
        public List<IAsyncRef> ParentRefs
        {
            get
            {
                return _parentRefs;
            }
        }

        public bool IsLevel
        {
            get
            {
                return _isLevel;
            }
            set
            {
                _isLevel = value;
            }
        }

        /// <summary>
        /// 로드된 모든 에셋을 반환
        /// </summary>
        public UnityEngine.Object[] Assets
        {
            get
            {
                return _assets;
            }
        }

        public UnityEngine.Object Asset
        {
            get
            {
                return _mainAsset;
            }
        }

        /// <summary>
        /// Scans _assets in order and returns the first element castable to T; for [Texture2D,
        /// Material, Material] with T = Material it returns index 1. Returns null when nothing is
        /// loaded or nothing matches.
        /// </summary>
        public T GetFirstLoadedAssetOfType<T>() where T : UnityEngine.Object
        {
            if (_assets != null)
            {
                int assetCount = _assets.Length;
                for (int i = 0; i < assetCount; ++i)
                {
                    T asset = _assets[i] as T;
                    if (asset != null)
                    {
                        return asset;
                    }
                }
            }
            return null;
        }

        internal void _SetAssets(UnityEngine.Object[] assets)
        {
            _assets = assets;
        }

        internal void _SetAsset(UnityEngine.Object asset)
        {
            _mainAsset = asset;
        }

        internal void _SetAssetBundle(AssetBundle bundle)
        {
            _assetBundle = bundle;
        }

        internal void _SetStatus(AsyncResourceStatus status)
        {
            _status = status;
        }

        /// <summary>
        /// 로드된 Asset을 해제하고, status를 NotLoaded로 설정합니다.
        /// AssetBundle이 있다면 Unload합니다.
        /// </summary>
        internal void _Unload()
        {
            _parentRefs.Clear();
            _assets = null;
            _mainAsset = null;
            _assets = null;
            _status = AsyncResourceStatus.NotLoaded;
            
            if (_assetBundle != null)
            {
                // Unload(false) frees only the bundle's data and leaves objects already loaded
                // from it alive; Unload(true) also destroys those objects, invalidating any asset
                // a handle still holds.
                if (Persistant)
                {
                    _assetBundle.Unload(false);
                }
                else
                {
                    _assetBundle.Unload(true);
                }
                _assetBundle = null;
            }
        }

        internal bool _HasReferences()
        {
            return _references.Count != 0;
        }

        /// <summary>
        /// 참조 목록에 없다면 IAsyncRef를 추가합니다.
        /// </summary>
        internal void _AddReference(IAsyncRef reference)
        {
            // Skips duplicates so each live handle appears at most once, which lets
            // _RemoveReference stop at the first match.
            if (_FindReference(reference) == false)
            {
                _references.Add(new WeakReference(reference));
            }
        }

        internal bool _FindReference(IAsyncRef reference)
        {
            foreach (WeakReference weakRef in _references)
            {
                // Compares by reference identity; a collected entry's Target is null.
                if (((weakRef.Target as IAsyncRef) == reference))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 참조 목록에서 reference를 제거합니다.
        /// </summary>
        internal void _RemoveReference(IAsyncRef reference)
        {
            // Removes only the first match found, relying on _AddReference having kept entries
            // unique; a handle not in the list is ignored.
            for (int referenceIndex = _references.Count - 1; referenceIndex >= 0; --referenceIndex)
            {
                if (_references[referenceIndex].Target == reference)
                {
                    RemoveReferenceAt(referenceIndex);
                    return;
                }
            }
        }

        internal void _RemoveInvalidReferences()
        {
            // Iterates from the end so RemoveAt never shifts an index the loop has yet to visit.
            for (int referenceIndex = _references.Count - 1; referenceIndex >= 0; --referenceIndex)
            {
                // IsAlive turns false once the garbage collector has reclaimed the handle, which
                // happens when its owner dropped it without calling Unref.
                if (_references[referenceIndex].IsAlive == false)
                {
                    RemoveReferenceAt(referenceIndex);
                }
            }
        }

        internal void Reset()
        {
            _SetAssetBundle(null);
            _SetStatus(AsyncResourceStatus.Loaded);
            _SetAssets(null);
            _SetAsset(null);
        }

        private void RemoveReferenceAt(int index)
        {
            _references.RemoveAt(index);

            //참조될 object가 하나도 없다면 unrefTime 저장
            if (_HasReferences() == false)
            {
                // Only the removal that empties the list records the time: removing the last of
                // two handles at fixedTime 12.5 stores 12.5, while removing the first keeps the
                // earlier value.
                _unrefTime = Time.fixedTime;
            }
        }

        /// <summary>
        /// Calls to this method are compiled out entirely unless DEBUG_RESOURCE_LOG is defined
        /// where it is called.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG_RESOURCE_LOG")]
        public void LogInfo()
        {
            if (_references.Count > 0)
            {
                Logger.Log(GetType().Name, "--------------------- WeakReference");
                foreach (WeakReference weakRef in _references)
                {
                    // Dead weak entries are logged as null rather than skipped, so the output
                    // shows how many are awaiting pruning.
                    IAsyncRef resRef = weakRef.Target as IAsyncRef;
                    if (resRef != null)
                    {
                        Logger.Log(GetType().Name, "WeakReference : " + resRef.ToString());
                    }
                    else
                    {
                        Logger.Log(GetType().Name, "WeakReference : null");
                    }
                }
            }

            if (_parentRefs.Count > 0)
            {
                Logger.Log(GetType().Name, "--------------------- ParentRef");
                foreach (IAsyncRef parentRef in _parentRefs)
                {
                    Logger.Log(GetType().Name, "ParentRef : " + parentRef.ToString());
                }
            }
        }
    }
}
