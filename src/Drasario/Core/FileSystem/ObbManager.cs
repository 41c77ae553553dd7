/*
 * Serves asset bundles packed inside one expansion file. Each bundle's normalized path maps to an
 * offset and length in that file, and the bytes are read from a shared FileStream and loaded with
 * AssetBundle.LoadFromMemory or LoadFromMemoryAsync. The manager is a singleton ScriptableObject:
 * OnEnable picks the file path and clears the log, the stream opens on the first lookup, and
 * OnDestroy closes it. IsActive gates its use, and the prefetch operation wraps a coroutine that
 * can simulate a delay.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

using Drasario.Common;

namespace Drasario.Core.FileSystem
{
    public class ObbManager : SingletonScriptableObject<ObbManager>
    {
        [SerializeField]
        bool _hasPatch = true;
        [SerializeField]
        bool _simulatePrefetchInEditor = true;
        [SerializeField]
        bool _enabled = false;
        [SerializeField]
        bool _activeOnlyOnAndroidTarget = true;

        /// <summary>
        /// Keys are looked up in the form produced by NormalizeZipFilePath, with forward slashes
        /// and lowercase, because lookups normalize their input first.
        /// </summary>
        [SerializeField]
        ItemDictionary _items = new ItemDictionary();

        public readonly static string ObbPath = "ObbExpansion";
        public readonly static string ObbFileName = "ObbExpansion.obb";

        public bool Enabled { set { _enabled = value; } get { return _enabled; } }
        public bool HasPatch { set { _hasPatch = value; } get { return _hasPatch; } }
        public bool SimulatePrefetchInEditor { set { _simulatePrefetchInEditor = value; } get { return _simulatePrefetchInEditor; } }
        public bool ActiveOnlyOnAndroidTarget { set { _activeOnlyOnAndroidTarget = value; } get { return _activeOnlyOnAndroidTarget; } }

        public bool IsActive
        {
            get
            {
                if (!Enabled)
                    return false;

                // True only when enabled and running as an Android player.
                return (Application.platform == RuntimePlatform.Android);
            }
        }

        private string _log = string.Empty;

        public string LogMessage { get { return _log; } }

        void Log(string message)
        {
            // Messages collect here with CRLF separators and are exposed through LogMessage until
            // OnEnable clears them.
            _log += message + "\r\n";
            Debug.Log(message);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _log = string.Empty;
            // On an Android player of a split build the data path is the expansion file (OBB)
            // itself; the editor reads its copy from the working directory.
            _assetBundlesPath = Application.isEditor ? ObbFileName : Application.dataPath;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Debug.Log("[ObbManager] OnDestroy");
            // Releases the handle that GetAssetBundle opened on first use.
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
            }

        }

        public IAsyncOperation CreatePrefetchOperation()
        {
            return new ObbPrefetchOperation(PrefetchCoroutine());
        }

        class ObbPrefetchOperation : IAsyncOperation
        {
            public ObbPrefetchOperation(IEnumerator enumerator) : base(enumerator, string.Empty) { }

            public override string FormatName
            {
                get
                {
                    return string.Empty;
                }
            }
        }

        public IEnumerator PrefetchCoroutine()
        {
            // Waits five seconds when the flag is set; otherwise the coroutine ends without
            // yielding.
            if (_simulatePrefetchInEditor)
                yield return new WaitForSeconds(5);
        }

        string _assetBundlesPath;
        public string AssetBundlesPath { get { return _assetBundlesPath; } }

        public ItemDictionary Items { get { return _items; } }

        FileStream _stream;

        public bool GetAssetBundle(string assetBundleFilePath, out ulong fileOffset, out int length)
        {
            // The file opens on first use and stays open for later lookups, so every read shares
            // one stream.
            if (_stream == null)
                _stream = new FileStream(AssetBundlesPath, FileMode.Open);

            var key = NormalizeZipFilePath(assetBundleFilePath);
            // On a miss, item stays default, so fileOffset and length come back as 0 and callers
            // must check the returned bool.
            var boundleResult = _items.TryGetValue(key, out Item item);
            fileOffset = item.Offset;
            length = item.Length;

            return boundleResult;
        }

        public AssetBundleCreateRequest GetAssetBundleAsync(string assetBundleFilePath)
        {
            if (GetAssetBundle(assetBundleFilePath, out ulong fileOffset, out int length))
            {
                var fileContent = new byte[length];
                // Seeking to the entry's offset before each read keeps the shared stream's
                // position independent of the previous read.
                _stream.Seek((long)fileOffset, SeekOrigin.Begin);
                _stream.Read(fileContent, 0, length);

                //Expensive function to use in Runtime :
                return AssetBundle.LoadFromMemoryAsync(fileContent);
            }
            else
            {
                // A missing entry returns null instead of throwing, so the resource loader
                // receives null for that bundle.
                Debug.LogError("[Obb] Failed to find entry for asset bundle: " + assetBundleFilePath);
                return null;
            }
        }

        public AssetBundle GetAssetBundle(string assetBundleFilePath)
        {
            if (GetAssetBundle(assetBundleFilePath, out ulong fileOffset, out int length))
            {
                var fileContent = new byte[length];
                _stream.Seek((long)fileOffset, SeekOrigin.Begin);
                _stream.Read(fileContent, 0, length);

                //Expensive function to use in Runtime :
                return AssetBundle.LoadFromMemory(fileContent);
            }
            else
            {
                Debug.LogError("[Obb] Failed to find entry for asset bundle: " + assetBundleFilePath);
                return null;
            }
        }

        public static string NormalizeZipFilePath(string filePath)
        {
            // For example "Bundles\UI\Atlas" becomes "bundles/ui/atlas".
            return filePath.Replace("\\", "/").ToLower();
        }

        [System.Serializable]
        public class ItemDictionary : SerializableDictionary<string, Item> { }

        [System.Serializable]
        public struct Item
        {
            /// <summary>
            /// Byte position of the bundle from the start of the expansion file; Length is its size
            /// in bytes and sets the read buffer size.
            /// </summary>
            public ulong Offset;
            public int Length;
        }
    }
}
