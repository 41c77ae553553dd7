using System;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Defines a contextual Tag : one Tag in a given TagSet.
    /// Can define nothing (invalid tag and no TagSet set at all).
    /// </summary>
    [Serializable]
    public class ContextualTag
    {
        #region Public interface

        /// <summary>
        /// TagSet containing the Tag defined by this Contextual Tag.
        /// </summary>
        public TagSet TagSet => _tagSet;

        /// <summary>
        /// Unique Tag ID in the defined TagSet.
        /// </summary>
        public int UniqueId => _tagUniqueId;

        /// <summary>
        /// Instantiates a ContextualTag.
        /// </summary>
        /// <param name="tagSet">tag set of the tag</param>
        /// <param name="tagUniqueId">tag unique id of the tag</param>
        /// <returns>instance of ContextualTag</returns>
        internal static ContextualTag Instantiate(TagSet tagSet, int tagUniqueId)
        {
            // Unlike ClearTag, this builds a selection of a specific tag id. Whether that id
            // exists is only checked later through IsValid.
            return new ContextualTag() { _tagSet = tagSet, _tagUniqueId = tagUniqueId };
        }

        /// <summary>
        /// Instantiates a "clear tag" order.
        /// </summary>
        /// <param name="tagSet">tag set of the tag</param>
        /// <returns>instance of ContextualTag</returns>
        public static ContextualTag ClearTag(TagSet tagSet)
        {
            // int.MinValue serves as a clear order rather than a tag id. A TagSet holding a tag
            // with that id would make selecting it and clearing look the same.
            return new ContextualTag() { _tagSet = tagSet, _tagUniqueId = CLEAR_TAG };
        }

        /// <summary>
        /// Gets details on targeted Tag.
        /// </summary>
        /// <returns>string that describes targeted Tag</returns>
        public override string ToString()
        {
            if(_tagSet == null) { return "Unset"; }
            Tag tag = GetTag();
            if(tag == null)
            {
                // A clear order has no matching Tag, so it is named here instead of being reported
                // as unfound.
                if(_tagUniqueId == CLEAR_TAG) { return $"{_tagSet.name}/CLEAR"; }
                return $"Unfound {_tagSet.name}/{_tagUniqueId}";
            }
            return tag.Name;
        }
        #endregion Public interface

        #region Internal interface

        /// <summary>
        /// Checks whether both TagSet and Tag are not null, and Tag Id is registered in the TagSet.
        /// </summary>
        /// <returns>whether data is valid</returns>
        public bool IsValid()
        {
            // A clear order is valid only if the set has a tag whose id is int.MinValue. Callers
            // test ShallClear separately.
            return _tagSet != null && _tagSet.HasTag(_tagUniqueId);
        }

        /// <summary>
        /// Gets the actual tag, if found.
        /// </summary>
        /// <returns>null if not found, found Tag otherwise</returns>
        public Tag GetTag()
        {
            return _tagSet?.FindTag(_tagUniqueId);
        }

        /// <summary>
        /// Shall the data order the TagSet to clear (no Tag is toggled) instead of selecting a Tag.
        /// </summary>
        /// <returns>true if TagSet has to be cleared</returns>
        public bool ShallClear()
        {
            return _tagSet != null && _tagUniqueId == CLEAR_TAG;
        }
        #endregion Internal interface

        [Tooltip("Which TagSet is picked")]
        [SerializeField]
        private TagSet _tagSet;
        [Tooltip("Which Tag inside the TagSet")]
        [SerializeField]
        private int _tagUniqueId = int.MaxValue;

        private const int CLEAR_TAG = int.MinValue;
    }
}
