/*
 * Gives each ScriptableObject subclass one static instance. It is found lazily on first access or
 * set whenever an instance is enabled, and cleared when that instance is disabled or destroyed.
 */
using System.IO;
using UnityEngine;


namespace Drasario.Common
{
    /// <summary>
    /// Sigleton for scriptable objects<br/>
    /// </summary>
    public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance = default(T);
        private static object _locker = new object();

        public static T Instance
        {
            get
            {
                // The is null test bypasses Unity's overloaded equality, whereas HasInstance uses
                // it.
                if (_instance is null)
                {
                    lock (_locker)
                    {
                        // Lookup order: an already loaded object, then a Resources asset named
                        // "Singleton_" plus the type's full name, then a new in-memory instance.
                        // Example: TelemetryConfigurationSingleton loads
                        // Singleton_Drasario.Common.TelemetryConfigurationSingleton from the
                        // singleton folder.
                        var instances = FindObjectOfType<T>();
                        if (instances == null)
                        {
                            string assetName = "Singleton_" + typeof(T);
                            string resourceURI = Path.Combine(Paths.SingletonScriptableObjectFolderName, assetName);

                            instances = Resources.Load<T>(resourceURI);

                            if (instances is null)
                            {
                                instances = CreateInstance<T>();
                            }
                        }

                        _instance = instances;
                    }
                }

                return _instance;
            }
        }

        public static bool HasInstance => _instance != null;

        /// <summary>
        /// Any enabled instance takes over the static slot, so the last one enabled wins.
        /// </summary>
        protected virtual void OnEnable()
        {
            lock (_locker)
            {
                _instance = this as T;
            }
        }

        protected virtual void OnDisable()
        {
            lock (_locker)
            {
                _instance = null;
            }

        }        
        
        protected virtual void OnDestroy()
        {
            lock (_locker)
            {
                _instance = null;
            }
        }
    }

}
