/*
 * Provides a static registry of settings objects keyed by a Type built from a name's hash code.
 * Register ignores null and overwrites any entry already under the key. Unregister removes an
 * entry only when it is the same object passed in. Get returns null when the key is absent or the
 * stored object is not a T.
 */
using System;
using UnityEngine;

namespace Drasario.Graphics
{

	public interface IGraphicsSettings
	{
        public struct Type
        {
            public int hashCode;
        }

        public static Type CreateType(string name)
        {
            return new Type()
            {
                hashCode = name.GetHashCode()
            };
        }
    }

    public static class GraphicsSettingsContainer
    {
        static System.Collections.Generic.Dictionary<int, IGraphicsSettings> _settings = new System.Collections.Generic.Dictionary<int, IGraphicsSettings>();

        public static void Register<T>(IGraphicsSettings.Type type, T val) where T : class, IGraphicsSettings
        {
            if (val != null)
            {
                if (_settings.ContainsKey(type.hashCode))
                    _settings[type.hashCode] = val;
                else
                    _settings.Add(type.hashCode, val);
            }
        }

        public static void Unregister<T>(IGraphicsSettings.Type type, T val) where T : class, IGraphicsSettings
        {
            if (val != null)
            {
                if (_settings.ContainsKey(type.hashCode))
                {
                    // This is a reference comparison: an older owner unregistering after a newer
                    // object replaced it leaves the newer entry in place.
                    if (_settings[type.hashCode] == val)
                        _settings.Remove(type.hashCode);
                }
            }
        }

        public static T Get<T>(IGraphicsSettings.Type type) where T : class, IGraphicsSettings
        {
            if (_settings.ContainsKey(type.hashCode))
                return _settings[type.hashCode] as T;

            return null;
        }
    }
}
