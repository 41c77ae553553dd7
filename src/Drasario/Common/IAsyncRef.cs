/*
 * Defines the handle side of the resource system: an IAsyncRef names a file path, binds to one
 * shared AsyncResource, and exposes that resource's asset and a Loaded event, while the resource
 * keeps only a weak entry back to the handle. AsyncRef<Type> adds the expected asset type, and
 * AsyncRefContainer is a component that collects handles so they are released when it is
 * destroyed. Loading runs through the manager's coroutine from LoadAsync. Releasing runs through
 * Unref, called either directly or from the container's OnDestroy.
 */
using System.Collections;
using System;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// ResourceManager이 관리하는 AsyncResource를 제어하는 class
    /// </summary>
    [Serializable]
    public class IAsyncRef
    {
        /// <summary>
        /// Only this field is marked for Unity serialization, so a serialized handle keeps its path
        /// but no bound resource, event or flags.
        /// </summary>
        [SerializeField, HideInInspector]
        private string   _filePath   = string.Empty;
        private AsyncResource _resource;
        private LoadDelegate _loadedEvent;
        private bool     _isLevel    = false;

        /// <summary>
        /// Set only by the internal constructor and read through NoDependency.
        /// </summary>
        private bool _noDependency = false;
        /// <summary>
        /// Stored even when no resource is bound yet; only the setter pushes it to a resource that
        /// is already bound.
        /// </summary>
        private bool _persistantResource = false;
        public static IAsyncResourceManager Manager { get { return IAsyncResourceManager.Instance; } }

        public IAsyncRef()
        {
        }

        internal IAsyncRef(bool noDependency)
        {
            _noDependency = noDependency;
        }

        public IAsyncRef(AsyncRefContainer container)
        {
            // The container keeps only a weak entry, so the handle still needs a strong owner
            // elsewhere.
            container.AddReference(this);
        }

        public IAsyncRef(AsyncRefContainer container, LoadDelegate loadedEvent)
        {
            container.AddReference(this);
            Loaded += loadedEvent;
        }

        /// <summary>
        /// LoadAsync할때 참조할 asset파일경로.
        /// 설정이 바뀔적에는 아직 Load가 발생하지 않았을때만.
        /// </summary>
        public string FilePath
        {
            set
            {
                // Lowercased with the invariant culture, so "UI/Main.Prefab" is stored as
                // "ui/main.prefab"; a null value throws.
                _filePath = value.ToLowerInvariant();
            }
            get
            {
                return _filePath;
            }
        }

        /// <summary>
        /// 실제 로드할 오브젝트.
        /// </summary>
        public UnityEngine.Object Asset
        {
            get
            {
                // Null when unbound or after Unref; otherwise it is the resource's current main
                // asset, which is also null before loading or after unloading.
                if (_resource != null)
                {
                    return _resource.Asset;
                }
                return null;
            }
        }

        /// <summary>
        /// 이 IAsyncRef가 가르키는 AsyncResource가 Unload되지 않도록 하는 것
        /// </summary>
        public bool PersistantResource
        {
            get
            {
                return _persistantResource;
            }
            set
            {
                _persistantResource = value;
                if (_resource != null)
                {
                    // Turning the flag off does not clear Persistant on the resource, so once set,
                    // a resource stays persistent.
                    if (value == true)
                    {
                        _resource.Persistant = true;
                    }
                }
            }
        }

        public bool NoDependency
        {
            get
            {
                return _noDependency;
            }
        }

        /// <summary>
        /// 레벨 에셋이 맞으면 true,
        /// .level 파일
        /// </summary>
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
        /// 코루틴 형태로 리소스를 비동기 로드합니다.
        /// 로드가 완료된 후에, 설정한 Callback을 불러줍니다.
        /// </summary>
        public IEnumerator LoadAsync()
        {
            // Only builds the manager's coroutine; nothing loads until the caller runs it, for
            // example with StartCoroutine or by yielding it.
            return Manager.LoadReferenceAsyncCoroutine(this);
        }

        /// <summary>
        /// 다른 IAsyncRef의 resource, 경로, 레벨 여부를 복사합니다.
        /// </summary>
        public void CopyFrom(IAsyncRef asyncRef)
        {
            //기존의 resource의 _references변수에서 this를 제거
            if (_resource != null)
            {
                // Detaching first stops the old resource from counting this handle, and records
                // its unreference time if this was its last handle.
                _resource._RemoveReference(this);
            }

            //복사할 resource를 할당 
            _resource = asyncRef._resource;
            // Loaded subscribers, NoDependency and PersistantResource are not copied.
            _filePath = asyncRef._filePath;
            _isLevel = asyncRef._isLevel;
            //복사한 resource의 _references변수에 this를 추가
            if (_resource != null)
            {
                _resource._AddReference(this);
            }
        }

        /// <summary>
        /// Reference에서 Resource를 제거
        /// </summary>
        public void Unref()
        {
            if (_resource != null)
            {
                _resource._RemoveReference(this);
            }
            // Cleared so Asset returns null and a second Unref does nothing.
            _resource = null;
        }

        public override string ToString()
        {
            return _filePath;
        }

        public AsyncResource Resource
        {
            get
            {
                return _resource;
            }
        }

        public virtual Type AssetType
        {
            get
            {
                return typeof(UnityEngine.Object);
            }
        }

        /// <summary>
        /// loaded 이벤트가 등록 되어있다면 호출합니다.
        /// </summary>
        internal void _FireLoadedEvent()
        {
            if (_loadedEvent != null)
            {
                _loadedEvent(this);
            }
        }

        internal void _SetResource(AsyncResource resource)
        {
            _resource = resource;
        }

        /// <summary>
        /// Subscribers live only in memory and are invoked with this handle by _FireLoadedEvent.
        /// </summary>
        public event LoadDelegate Loaded { add { _loadedEvent += value; } remove { _loadedEvent -= value; } }
    };

    /// <summary>
    /// The type parameter is named Type, which hides System.Type inside this class; that is why
    /// AssetType is qualified as System.Type.
    /// </summary>
    [Serializable]
    public class AsyncRef<Type> : IAsyncRef where Type : UnityEngine.Object
    {
        public AsyncRef() : base() { }
        public AsyncRef(AsyncRefContainer container) : base(container) {}
        public AsyncRef(AsyncRefContainer container, LoadDelegate loadedEvent) : base(container, loadedEvent) { }

        public override System.Type AssetType
        {
            get
            {
                return typeof(Type);
            }
        }
    }


    /// AsyncRef를 담고있는 컨테이너
    public class AsyncRefContainer : MonoBehaviour
    {
        private System.Collections.Generic.List<System.WeakReference> _references = new System.Collections.Generic.List<System.WeakReference>();

        [HideInInspector]
        public System.Collections.Generic.List<IAsyncRef> ResourceRefs
        {
            get
            {
                // Builds a new list on each call; entries whose handle has been collected appear
                // as null, and editing the list does not affect the container.
                System.Collections.Generic.List<IAsyncRef> refs = new System.Collections.Generic.List<IAsyncRef>();
                foreach (System.WeakReference r in _references)
                {
                    refs.Add(r.Target as IAsyncRef);
                }
                return refs;
            }
        }

        internal void AddReference(IAsyncRef reference)
        {
            bool neverUnref = true;
            // The second argument is trackResurrection, which makes this a long weak reference
            // that keeps following the handle past finalization; entries are never removed from
            // the list.
            _references.Add(new System.WeakReference(reference, neverUnref));
        }

        /// <summary>
        /// 이 컨테이너가 파괴될 때, 아직 살아있는 모든 참조를 Unref합니다.
        /// </summary>
        public virtual void OnDestroy()
        {
            // Calls Unref on each handle still reachable, so each bound resource drops its entry
            // for that handle; an override that does not call the base skips this release.
            foreach (System.WeakReference r in _references)
            {
                IAsyncRef asyncRef = r.Target as IAsyncRef;
                if (asyncRef != null)
                {
                    asyncRef.Unref();
                }
            }
        }
    }
}
