using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Component lookup that gives a plain null when the component is missing (TryGetComponent),
    /// instead of the engine's placeholder object that GetComponent allocates in the editor.
    /// </summary>
    public static class GameObjectExtensions
    {
        public static T GetComponentNoAlloc<T>( this GameObject gameObject )
        {
            return gameObject.TryGetComponent( out T component ) ? component : default;
        }

        public static T GetComponentNoAlloc<T>( this Component component )
        {
            return component.gameObject.GetComponentNoAlloc<T>();
        }
    }
}
