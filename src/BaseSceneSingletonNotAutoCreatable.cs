using UnityEngine;

/// <summary>
/// Scene singleton with the default policy: it is found in the scene and never auto-created.
/// It shares its instance with <see cref="Singleton{T}"/> of the same type.
/// </summary>
public class BaseSceneSingleton<T> : BaseSceneSingleton<T, SingletonNotAutoCreatable> where T : MonoBehaviour { }
