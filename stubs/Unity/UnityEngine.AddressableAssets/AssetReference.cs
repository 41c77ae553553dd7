// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets.AssetReference, AssetReferenceT,
// AssetReferenceGameObject): not the package; a serialized reference to an asset by GUID (and sub-object name),
// loaded through the stand-in Addressables registry.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference : IKeyEvaluator
    {
        [SerializeField] protected internal string m_AssetGUID = string.Empty;
        [SerializeField] private string m_SubObjectName;

        private AsyncOperationHandle m_Operation;

        public AssetReference() { }

        public AssetReference(string guid) { m_AssetGUID = guid ?? string.Empty; }

        public virtual string AssetGUID => m_AssetGUID;

        public virtual string SubObjectName
        {
            get => m_SubObjectName;
            set => m_SubObjectName = value;
        }

        /// <summary>The GUID, or "GUID[SubObjectName]" for a sub-object.</summary>
        public virtual object RuntimeKey
        {
            get
            {
                if (m_AssetGUID == null) m_AssetGUID = string.Empty;
                return string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]";
            }
        }

        /// <summary>True when the key starts with a well-formed GUID.</summary>
        public virtual bool RuntimeKeyIsValid()
        {
            string guid = RuntimeKey.ToString();
            int subObjectIndex = guid.IndexOf('[');
            if (subObjectIndex != -1) guid = guid.Substring(0, subObjectIndex);
            return Guid.TryParse(guid, out _);
        }

        public AsyncOperationHandle OperationHandle
        {
            get => m_Operation;
            internal set => m_Operation = value;
        }

        /// <summary>The loaded asset, or null while nothing is loaded.</summary>
        public virtual Object Asset => m_Operation.IsValid() && m_Operation.IsDone ? m_Operation.Result as Object : null;

        public bool IsValid() => m_Operation.IsValid();

        public bool IsDone => m_Operation.IsDone;

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (m_Operation.IsValid())
                Debug.LogError($"Attempting to load AssetReference that has already been loaded. Handle is exposed through getter OperationHandle");
            AsyncOperationHandle<TObject> handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle;
            return handle;
        }

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false)
            => Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace, true);

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Vector3 position, Quaternion rotation, Transform parent = null)
            => Addressables.InstantiateAsync(RuntimeKey, position, rotation, parent, true);

        public virtual void ReleaseAsset()
        {
            // With no valid handle this stub returns silently. The package logs a warning that a
            // null or unloaded asset cannot be released.
            if (!m_Operation.IsValid()) return;
            Addressables.Release(m_Operation);
            m_Operation = default;
        }

        public virtual void ReleaseInstance(GameObject obj) => Addressables.ReleaseInstance(obj);

        public virtual bool ValidateAsset(Object obj) => true;

        public virtual bool ValidateAsset(string path) => true;

        public override string ToString() => string.IsNullOrEmpty(m_SubObjectName) ? $"[{m_AssetGUID}]" : $"[{m_AssetGUID}]{m_SubObjectName}";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();

        public override bool ValidateAsset(Object obj) => obj is TObject;
    }

    [Serializable]
    public class AssetReferenceGameObject : AssetReferenceT<GameObject>
    {
        public AssetReferenceGameObject(string guid) : base(guid) { }
    }
}
