/*
 * Gives each MonoBehaviour type T one registered scene instance, stored in a static field per
 * closed generic type, with the AutoCreatePolicy marker class choosing the behaviour. Awake passes
 * each enabled component to Initialize, which registers it and settles duplicates by policy.
 * Instance falls back to a scene search and, for SingletonAutoCreatableForLevel only, creates a
 * hidden object. OnDestroy unregisters only the current holder.
 */
using UnityEngine;

using Drasario.Common;

public class BaseSceneSingleton<T, AutoCreatePolicy> : MonoBehaviour where T : MonoBehaviour where AutoCreatePolicy : class {
    //<summary> Main Singleton instance </summary>
    private static T _instance;

    private bool _initialized;

    /// <summary>
    /// Returns the cached instance without searching the scene or creating one.
    /// </summary>
    public static T TryGetInstance { get { return _instance; } }

    /// <summary>
    /// Searches the scene on every call and caches nothing.
    /// </summary>
    public static bool CanInstance { get {
            return FindObjectOfType(typeof(T)) as T != null;
        } }

    public static bool HasInstance { get { return _instance != null; } }

    /// <summary>
    /// Unity's overloaded null check treats a destroyed instance as missing, so after destruction
    /// the next read searches the scene again.
    /// </summary>
    public static T Instance {
        get {
            // If instance dosn't exist - repair it
            if (_instance == null) {
                _instance = FindObjectOfType(typeof(T)) as T;

                // Instance didn't find on scene
                if (_instance == null) {

                    // Singleton is auto creatable for level - create it
                    if (typeof(AutoCreatePolicy) == typeof(SingletonAutoCreatableForLevel)) {
                        // AddComponent runs Awake at once, so Initialize registers the component
                        // and calls Initialized before the object is parented under CurrentLevel.
                        GameObject gameObject = BaseSceneSingleton<T, AutoCreatePolicy>.CreateNewInstance().gameObject;
                        if (SingletonAutoCreatableForLevel.CurrentLevel != null) {
                            gameObject.transform.parent = SingletonAutoCreatableForLevel.CurrentLevel.transform;
                        }

                        return _instance;
                    }
                    else {
                        // For the other policies a missing instance is only logged, and null is
                        // returned.
                        Debug.LogError(string.Format("[{0}] An instance of {1} is needed in the scene, but there is none.", "CommonRuntimeTags", typeof(T)));
                    }
                }

            }

            return _instance;
        }
    }

	protected virtual void Initialized() {

	}

    protected virtual void Awake() {
        if (this.enabled) {
            Initialize();
        }
    }

    protected virtual void OnLevelPreLoad() {
        if (this.enabled) {
            Initialize();
        }
    }

    protected virtual void OnDestroy() {
        // The identity check keeps a destroyed duplicate from clearing the registered instance.
        if (_instance == this) {
            _instance = default(T);
        }
    }

    private void Initialize() {
        // Check singleton for other duplications
        if (_instance != null && _instance != this) {
            // Singleton is level-bound - destroy other instance
            if (typeof(AutoCreatePolicy) == typeof(SingletonAutoCreatableForLevel) || typeof(AutoCreatePolicy) == typeof(SingletonNotAutoCreatableForLevel)) {
                // Both level-bound policies let the newest component win; only the older component
                // is destroyed, not its GameObject.
                DestroyImmediate(_instance);
                _instance = this as T;
            }
            else {
                // SingletonNotAutoCreatable keeps the first instance, so the newcomer destroys
                // itself.
                IDrasarioLogger.LogWarning<CommonRuntimeTags>("Singleton " + typeof(T) + " already present", null);
                DestroyImmediate(this);
                return;
            }
        }
        else {
            _instance = this as T;
        }

		// _initialized belongs to each component, so a second Initialize from OnLevelPreLoad does
		// not repeat the Initialized hook.
		if (!_initialized) {
			Initialized();
			_initialized = true;
		}
    }

    private static T CreateNewInstance() {
        GameObject gameObject = new GameObject();
        gameObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.HideInInspector;
        gameObject.name = typeof(T).Name;
        gameObject.tag = DontSave.TagName;

        return _instance = gameObject.AddComponent<T>();
    }

}

public class SingletonNotAutoCreatable { }

public class SingletonNotAutoCreatableForLevel { }

public class SingletonAutoCreatableForLevel {
    public static GameObject CurrentLevel;
}
