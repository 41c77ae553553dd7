using System;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Catalogs
{
    /// <summary>
    /// This class holds a unique reference to a registered tag.
    /// </summary>
    [Serializable]
    public class TagRef : IUnique
	{
		public UniqueId UniqueId => _uniqueId;

		[DtdSerializeField]
		[SerializeField]
		[UniqueIdLinker(typeof(RegisteredTag))]
		private UniqueId _uniqueId = UniqueId.Invalid;
		
		public TagRef()
		{
		}

		public override string ToString()
		{
			return $"{this.GetType().Name} : ({_uniqueId})";
		}
	}
}
