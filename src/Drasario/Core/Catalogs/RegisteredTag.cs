/*
 * A serialized tag definition pairing a unique id with a display name; the name has no setter and
 * comes only from serialized data.
 */
using System;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Catalogs
{
    /// <summary>
    /// Defines a registered tag.
    /// </summary>
    [Serializable]
    public class RegisteredTag : IUnique
    {
	    public UniqueId UniqueId => _uniqueId;
	    public string Name => _name;
	    
		[DtdSerializeField]
		[SerializeField]
		private UniqueId _uniqueId = UniqueId.NeedsRegistration;
		
		[DtdSerializeField]
		[SerializeField]
		private string _name = string.Empty;
		
		public RegisteredTag()
	    {
	    }

	    public RegisteredTag(int uniqueId)
	    {
		    _uniqueId = (UniqueId)uniqueId;
	    }

	    public override string ToString()
	    {
		    return $"Tag : {(string.IsNullOrEmpty(_name) ? "<No tag name defined>" : _name)} ({_uniqueId})";
	    }
    }
}
