/*
 * Refers to an asset by a Resources-relative path, which is serialized but hidden in the
 * inspector, together with the type to load it as. It caches the loaded object. Resolve loads the
 * asset on first use. Unresolve only drops the cache, while DestroyResource also destroys the
 * loaded object.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

using Object = UnityEngine.Object;

[Serializable]
public class ResourceRef {

    protected Type _resourceType;

    [SerializeField, HideInInspector]
    protected string _filePath = string.Empty;

    protected Object _resource;

    public static ResourceRef New<ResourceType>() {
        return new ResourceRef(typeof(ResourceType));
    }

    public string FilePath { get { return _filePath; } }

    public Type ResourceType { get { return this._resourceType; } }

    public bool IsResolved { get { return this._resource != null; } }

    public Object Resource { get { return this._resource; } }

    public ResourceRef(Type resourceType) {
        this._resourceType = resourceType;
    }

    /// <summary>
    /// Get resource (load if it wasn't loaded)
    /// </summary>
    public Object Resolve() {
        // Unity's null check counts a destroyed object as missing, and a failed load leaves the
        // field null, so in either case the next call tries to load again.
        if (_resource == null) {
            _resource = Resources.Load(_filePath, _resourceType);
        }

        return _resource;
    }

    public Type Resolve<Type>() where Type : Object {
        // The cast throws InvalidCastException when the asset has another type; a missing asset
        // gives null.
        return (Type)Resolve();
    }

    public void Unresolve() {
        if (this._resource != null) {
            this._resource = null;
        }
    }

    public void DestroyResource() {
        if (this._resource != null) {
            Object.Destroy(this._resource);
            this._resource = null;
        }
    }

    public bool TrySetResource(Object resource) {
        Debug.LogError("[ResourceRef] TrySetResource can be only called in Editor");
        return false;
    }

}
