/*
 * Abstract ScriptableObject contract for asset libraries that serialize through ISerializer, hold
 * indexed Unity objects, and resolve them by DrasarioGUID or Engine3UniqueId. Every member is
 * abstract, so lookup, adding, JSON generation, copying, resetting and rebuilding the asset list
 * are all defined by derived classes.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Game and editor script can not access this class, use it's derived class.
    /// </summary>
    public abstract class SerializableAssetLibrary : ScriptableObject, Drasario.Serialization.ISerializable
    {
        public abstract string SerializableElementsListName { get; }

        public abstract int Count { get; }

        public abstract void Serialize( ISerializer serializer, byte parentDataVersion = (byte)0 );

        public abstract void Reset();

        public abstract void GenerateJSON( string path = "" );

		public abstract UnityEngine.Object GetElementAtIndex( int i );

		public abstract void Add( UnityEngine.Object newElement, Engine3UniqueId oldUniqueId );

		public abstract bool TryGetItemIndexFromGUID( in DrasarioGUID guid, out int index );

		public abstract Object FindItemFromUniqueId( Engine3UniqueId unique );

        public abstract void CopyData( BaseSerializableLibrary serializableLibrary );

		public abstract bool HasItemForOldUniqueId( Engine3UniqueId unique );

		public abstract void RebuildAssetList();
    }
}
