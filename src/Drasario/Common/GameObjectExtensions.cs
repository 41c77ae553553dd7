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
            /// <summary>
        /// Puts the object and all its children, at every depth, on layer.
        /// </summary>
        public static void SetLayerRecursively( this GameObject gameObject, int layer )
        {
            gameObject.layer = layer;
            foreach ( Transform child in gameObject.transform )
                child.gameObject.SetLayerRecursively( layer );
        }
            /// <summary>
        /// Activates or deactivates each direct child; the object itself is left as it is.
        /// </summary>
        public static void EnableChildren( this GameObject gameObject, bool enable )
        {
            foreach ( Transform child in gameObject.transform )
                child.gameObject.SetActive( enable );
        }
    }
}
