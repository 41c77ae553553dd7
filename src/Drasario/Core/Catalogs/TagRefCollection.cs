/*
 * A serialized list of tag references with set-style helpers keyed on UniqueId. Membership is a
 * linear scan, and intersection, union and unique append all reuse it, so each costs about the
 * product of the two list sizes. Intersection and union write into a collection the caller
 * supplies instead of allocating one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.Core.Catalogs
{
    /// <summary>
    /// A collection of tag reference.
    /// </summary>
    [Serializable]
    public class TagRefCollection
    {
        [DtdSerializeField]
        [SerializeField]
        private List<TagRef> _tags = new List<TagRef>();

        public TagRefCollection()
        {
        }

        public int Count => _tags.Count;

        public bool ContainsTag(UniqueId tagUID)
        {
            foreach (TagRef tagRef in _tags)
            {
                if (tagRef.UniqueId.Equals(tagUID))
                {
                    return true;
                }
            }

            return false;
        }

        public void Clear()
        {
            _tags.Clear();
        }
        
        public void IntersectWith(TagRefCollection other, ref TagRefCollection commonTags)
        {
            // The output must be a separate, non-null instance: it is cleared first, so passing
            // this or other would empty an input before it is read.
            commonTags.Clear();
            
            List<TagRef> commonTagsList = commonTags._tags;
            
            int otherTagsCount = other._tags.Count;
            for (int otherTagsIndex = 0; otherTagsIndex < otherTagsCount; otherTagsIndex++)
            {
                TagRef otherTagRef = other._tags[otherTagsIndex];
                // Keeps other's TagRef objects in other's order. Example: this {1,2} and other
                // {2,3,2} give {2,2}, since duplicates in other are not filtered.
                if (ContainsTag(otherTagRef.UniqueId))
                {
                    commonTagsList.Add(otherTagRef);
                }
            }
        }

        public void UnionWith(TagRefCollection other, ref TagRefCollection unionTags)
        {
            unionTags.Clear();

            List<TagRef> unionTagsList = unionTags._tags;
            
            // This collection is copied as is, duplicates included. Other's entries are then
            // checked against the growing result, so this {1} and other {2,2} give {1,2}.
            unionTagsList.AddRange(this._tags);            
            
            int otherTagsCount = other._tags.Count;
            for (int otherTagsIndex = 0; otherTagsIndex < otherTagsCount; otherTagsIndex++)
            {
                TagRef otherTagRef = other._tags[otherTagsIndex];
                if (!unionTags.ContainsTag(otherTagRef.UniqueId))
                {
                    unionTagsList.Add(otherTagRef);
                }
            }
        }

        public void AddRangeUnique(TagRefCollection other)
        {
            int otherTagsCount = other._tags.Count;
            for (int otherTagsIndex = 0; otherTagsIndex < otherTagsCount; otherTagsIndex++)
            {
                TagRef tagRef = other._tags[otherTagsIndex];
                // Checks against the list being extended, so duplicates within other are appended
                // once.
                if(!ContainsTag(tagRef.UniqueId))
                {
                    _tags.Add(tagRef);
                }
            }
        }

        public override string ToString()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (var tag in _tags)
            {
                stringBuilder.AppendLine(tag.ToString());
            }

            return stringBuilder.ToString();
        }
    }
}
