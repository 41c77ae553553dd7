/*
 * Holds the PlayStation save storage settings as a ScriptableObject asset. The asset is loaded
 * from Resources before the first scene loads and exposed as a static instance.
 */
using UnityEngine;
using Drasario.Common;
using System;

namespace Drasario.Core.Savegame.PS
{
    public sealed class StorageServiceSettings : ScriptableObject
    {
        [SerializeField] SlotStorageInfo _playstationSaveStorageSetting;
        public SlotStorageInfo PlaystationSaveStorageSetting => _playstationSaveStorageSetting;

        private static StorageServiceSettings m_instance = null;

        /// <summary>
        /// Throws instead of returning null when the asset was not found, or when the property is
        /// read before OnLoad has run.
        /// </summary>
        public static StorageServiceSettings Instance
        {
            get
            {
                if (m_instance == null)
                {
                    throw new Exception("Something went wrong, Storage Service settings were not loaded");
                }
                return m_instance;

            }
        }

        internal const string STORAGE_SETTINGS_PATH = "Assets/Settings/Resources";
        internal const string STORAGE_SETTINGS_FILENAME = "StorageServiceSettings.asset";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void OnLoad()
        {
            // Resources.Load takes a path without extension, relative to a Resources folder, so
            // ".asset" is stripped from the file name. A missing asset leaves the instance null.
            m_instance = Resources.Load<StorageServiceSettings>(STORAGE_SETTINGS_FILENAME.Replace(".asset", ""));
        }
    }
}
