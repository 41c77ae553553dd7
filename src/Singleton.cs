/*
 * Provides plain-class singletons, plus three scene-singleton bases that fix the AutoCreatePolicy
 * for BaseSceneSingleton. TrueSingleton creates its instance lazily under a lock, with a second
 * null check inside it, and then calls OnEnable on it. Nullify calls OnNullify and clears the
 * instance, so the next Instance read builds a fresh one.
 */
using UnityEngine;

using Drasario.Common;

/// <summary>
/// Singleton object with TrueSingleton guarantee.
/// </summary>
public abstract class TrueSingleton<T> where T : TrueSingleton<T>, new() {

	private static volatile T _instance;
	private static object _locker = new object();

	public static T Instance {
		get {
			if (_instance == null) {
				lock (_locker) {
					if (_instance == null) {
						_instance = new T();
						_instance.OnEnable(); 
                    }
				}
			}

			return _instance;
		}
	}
    
	public static bool HasInstance {
		get { return _instance != null; }
	}

	public static void Nullify() {
        if (_instance != null) {
            lock (_locker) {
                _instance.OnNullify();
                _instance = null;
            }
        }
	}

	protected virtual void OnEnable() { }

    protected virtual void OnNullify() { }

    protected TrueSingleton() { }

}

/// <summary>
/// Singleton object with TrueSingleton guarantee with update support.
/// </summary>
public abstract class UpdatableTrueSingleton<T> where T : UpdatableTrueSingleton<T>, new() {

    private static volatile T _instance;
    private static object _locker = new object();

    public static bool HasInstance {
        get { return _instance != null; }
    }

    protected virtual void OnEnable() { }

    protected virtual void Update() { }

    protected virtual void OnNullify() { }

    protected UpdatableTrueSingleton() { }
}

/// <summary>
/// Creates a hidden instance on first access when none is in the scene, and a newer component
/// replaces the older one.
/// </summary>
public class SingletonAutoCreatableForLevel<T> : BaseSceneSingleton<T, SingletonAutoCreatableForLevel> where T : MonoBehaviour {
}

/// <summary>
/// Keeps the first instance and destroys later duplicates; it is never auto-created.
/// </summary>
public class Singleton<T> : BaseSceneSingleton<T, SingletonNotAutoCreatable> where T : MonoBehaviour { }

/// <summary>
/// Not auto-created, but a newer component replaces the older one.
/// </summary>
public class SingletonForLevel<T> : BaseSceneSingleton<T, SingletonNotAutoCreatableForLevel> where T : MonoBehaviour { }
