/*
 * A MonoBehaviour that meets the library element contract with empty virtual Serialize and
 * CopyData methods, which subclasses override to carry data.
 */
using Drasario.Serialization;
using System;
using UnityEngine;

namespace Drasario.Common
{
	[Serializable]
	public class PrefabLibraryElement : MonoBehaviour, SerializableAssetLibraryElement
	{
		public virtual void Serialize( ISerializer serializer, byte parentDataVersion = 0 )
		{
		}

		public virtual void CopyData( SerializableLibraryElement item )
		{
		}
	}
}
