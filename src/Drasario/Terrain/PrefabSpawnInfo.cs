/*
 * A library element that stores a prefab GUID string Unity serializes; its virtual Prefab getter
 * logs an error and returns null.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.Terrain
{
    [Serializable]
    public class PrefabSpawnInfo : SerializableLibraryElement
    {
        public virtual GameObject Prefab
        {
            get
            {
                IDrasarioLogger.LogError<TerrainTags>(GetType().Name, "Not implemented: Have to use addressable maybe to get prefab, not preloaded, in build");
                return null;
            }
        }
        [SerializeField]
        protected string _prefabGUID;
    }
}
