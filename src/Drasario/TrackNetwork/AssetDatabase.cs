/*
 * Declares two singleton scriptable objects for track assets: one keeps a serializable
 * string-to-string map, and the other offers asset search and loading calls that only log or
 * finish at once.
 */
using System;
using System.Collections;
using UnityEngine;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    public class TrackEditorAssetDatabase : SingletonScriptableObject<TrackEditorAssetDatabase>
    {
        [System.Serializable]
        public class VersionningDictionary : SerializableDictionary<string, string> { }

        [SerializeField, HideInInspector]
        private VersionningDictionary _versionning;

        public VersionningDictionary Versionning { get { return _versionning; } }

        public TrackEditorAssetDatabase()
        {
            // Created in the constructor so a new instance starts with an empty map rather than
            // null.
            _versionning = new VersionningDictionary();
        }
    }

    public class TrackAssetDatabase : SingletonScriptableObject<TrackAssetDatabase>
    {
        public TrackAssetDatabase()
        {
        }

        public string[] FindAssets(string containsName, string extension, string searchInFolder)
        {
            // Callers always get an empty array here, so they must cope with zero matches.
            Debug.LogError("FindAssets is implemented only in EditorMode");
            return new string[0];
        }

        public static IEnumerator Load(IAssetRefContainer container)
        {
            yield break;
        }
    }
}
