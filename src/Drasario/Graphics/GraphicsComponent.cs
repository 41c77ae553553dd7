/*
 * Keeps one shared component instance per type key in a static dictionary keyed by the key's hash
 * code. Get returns the stored instance cast to T, and on the first request for a key it creates a
 * new T and stores it.
 */
using System;
using System.Collections.Generic;

namespace Drasario.Graphics
{
    public static class GraphicsComponent
    {
        static Dictionary<int, IGraphicsComponent> _components = new Dictionary<int, IGraphicsComponent>();

        static T Register<T>(int hashCode) where T : class, IGraphicsComponent, new()
        {
            var component = new T();
            _components.Add(hashCode, component);

            return component;
        }

        public static T Get<T>(IGraphicsComponent.Type type) where T : class, IGraphicsComponent, new()
        {
            // The as cast yields null when the key was first filled with a different T, because
            // the stored instance is not replaced.
            if (_components.ContainsKey(type.hashCode))
                return _components[type.hashCode] as T;
            
            // This should not happen, auto register if required
            return Register<T>(type.hashCode);
        }
    }
}
