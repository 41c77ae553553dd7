using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Defines a container for multiple Tags, uniquely identified.
    /// </summary>
    [System.Serializable]
    public class TagSet : ScriptableObject
    {
        /// <summary>
        /// All Tags in current TagSet.
        /// </summary>
        public Tag[] Tags => _tags.ToArray();

        /// <summary>
        /// Hash code based on asset name (for optimisation, to keep this immutable)
        /// </summary>
        /// <returns>hash code of asset</returns>
        public override int GetHashCode()
        {
            // The hash is cached on first use because TagSets are dictionary keys. Renaming the
            // asset afterwards keeps the old hash for the session. The cache is NonSerialized, so
            // it is recomputed after a reload.
            if(!_hasNameHashCode)
            {
                _nameHashCode = name.GetHashCode();
                _hasNameHashCode = true;
            }
            return _nameHashCode;
        }

        /// <summary>
        /// Can compare any type of data.
        /// For TagSet, checks if type in which it is checked (termed other) has same hash code.
        /// </summary>
        /// <param name="other">type to be compared (uses hashcode if it is a TagSet instance)</param>
        /// <returns>true if tag set and other have (regarding their own type) same hash code</returns>
        public override bool Equals(object other)
        {
            // Equality is by name hash, so two TagSet assets with the same name count as one
            // dictionary key.
            return GetHashCode().Equals(other.GetHashCode());
        }

        /// <summary>
        /// Attempts to get a Tag with specific unique ID.
        /// </summary>
        /// <param name="tagUniqueId">checked tag unique Id</param>
        /// <returns>whether a Tag could be found</returns>
        public bool HasTag(int tagUniqueId)
        {
            return FindTag(tagUniqueId) != null;
        }

        /// <summary>
        /// Get the Tag with a unique ID.
        /// </summary>
        /// <param name="tagUniqueId">the specific tag unique ID</param>
        /// <returns>null if not found, the found tag otherwise</returns>
        public Tag FindTag(int tagUniqueId)
        {
            // Linear search in list order. The first tag with the id wins, and an unmatched id
            // returns null.
            foreach (Tag tag in _tags)
            {
                if (tag.UniqueId == tagUniqueId)
                {
                    return tag;
                }
            }
            return null;
        }

        /// <summary>
        /// Attempts to get a Tag with specified ID.
        /// </summary>
        /// <param name="tagUniqueId">the specific tag unique ID</param>
        /// <param name="tag">the tag reference to set if a valid one is found</param>
        /// <returns>whether a Tag with specific ID could be found</returns>
        public bool TryGetTag(int tagUniqueId, ref Tag tag)
        {
            // The tag reference is set to null when nothing is found.
            tag = FindTag(tagUniqueId);
            return tag != null;
        }

        [SerializeField] private List<Tag> _tags = new List<Tag>();

        [System.NonSerialized] private int _nameHashCode;
        [System.NonSerialized] private bool _hasNameHashCode;
    }
}
