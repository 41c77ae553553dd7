/*
 * A serialized list of registered tags with linear lookups by unique id; Tags exposes the live
 * list, so changes made through it affect later lookups.
 */
using System;
using System.Collections.Generic;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Catalogs
{
    /// <summary>
    /// A collection of registered tags.
    /// </summary>
    [Serializable]
    public class RegisteredTagCollection
    {
	    [DtdSerializeField]
	    [SerializeField]
	    private List<RegisteredTag> _tags = new List<RegisteredTag>();
	    public List<RegisteredTag> Tags => _tags;

	    public RegisteredTagCollection()
	    {
	    }
	    
	    public bool ContainsTag(UniqueId tagUID)
	    {
		    foreach (RegisteredTag tagRef in _tags)
		    {
			    if (tagRef.UniqueId.Equals(tagUID))
			    {
				    return true;
			    }
		    }

		    return false;
	    }
	    
	    /// <summary>
	    /// Returns the first tag whose id matches, so duplicates after it are never reached; on a
	    /// miss outputTag is null.
	    /// </summary>
	    public bool TryGetTag(UniqueId tagUID, out RegisteredTag outputTag)
	    {
		    foreach (RegisteredTag tagRef in _tags)
		    {
			    if (tagRef.UniqueId.Equals(tagUID))
			    {
				    outputTag = tagRef;
				    return true;
			    }
		    }

		    outputTag = null;
		    return false;
	    }
	    
	    public override string ToString()
	    {
		    // Writes one ToString line per tag, giving an empty string for an empty list.
		    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		    foreach (var tag in _tags)
		    {
			    stringBuilder.AppendLine(tag.ToString());
		    }

		    return stringBuilder.ToString();
	    }
    }
}
