using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Contains a list of ContextualTags.
    /// </summary>
    [Serializable]
    public class TagsList
    {
        /// <summary>
        /// Is this tag list mutually exclusive : can only contain one tag from one particular tag set.
        /// </summary>
        public bool MutallyExclusive => _mutallyExclusive;

        /// <summary>
        /// Contained ContextualTags.
        /// </summary>
        public List<ContextualTag> ContextualTags => _contextualTags;

        /// <summary>
        /// Defaults to true and only the bool constructor changes it. The flag is only exposed, not
        /// enforced by this class.
        /// </summary>
        [SerializeField]
        private bool _mutallyExclusive = true;
        [SerializeField]
        private List<ContextualTag> _contextualTags = new List<ContextualTag>();

        /// <summary>
        /// Instantiate a TagList, mutuallyExclusively.
        /// </summary>
        public TagsList()
        {
        }

        /// <summary>
        /// Instantiate a TagList.
        /// </summary>
        /// <param name="mutuallyExclusive">Is this tag list mutually exclusive : can only contain one tag from one particular tag set</param>
        public TagsList(bool mutuallyExclusive) : this()
        {
            _mutallyExclusive = mutuallyExclusive;
        }

        /// <summary>
        /// Gets a string describing this tag list.
        /// </summary>
        /// <returns>string describing this tag list</returns>
        public override string ToString()
        {
            // Joins each ContextualTag's ToString. An empty list gives an empty string.
            return string.Join(", ", _contextualTags) ?? "";
        }

        /// <summary>
        /// Checks whether this tag list contains the given tag of the given tag set.
        /// </summary>
        /// <param name="tagSet">tag set of the tag</param>
        /// <param name="tag">the tag itself</param>
        /// <returns>true if the tag is contained</returns>
        public bool ContainsTag(TagSet tagSet, Tag tag)
        {
            // TagSet is compared with == rather than the name-based Equals. tag must not be null.
            return _contextualTags.Exists(existingTag => existingTag.TagSet == tagSet && existingTag.UniqueId == tag.UniqueId);
        }
    }
}
