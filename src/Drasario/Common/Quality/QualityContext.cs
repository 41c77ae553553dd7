using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Defines a context using some tags (Usually a context is based on multiple tags in a same tag list)
    /// </summary>
    [Serializable]
    public class QualityContext
    {
        /// <summary>
        /// Checks whether this context is valid regarding current tags.
        /// </summary>
        /// <param name="currentTags">current tags</param>
        /// <returns>true if context is valid</returns>
        internal bool Checks(Dictionary<TagSet, int> currentTags)
        {
            // Tags are grouped by TagSet. Within one set, any matching tag is enough; across sets,
            // every set must match. For example, Low and Medium from set A plus High from set B
            // pass when current tags are A=Medium and B=High. Invalid tags are ignored, so with
            // none valid the context passes.
            foreach (ContextualTag contextualTag in _contextualTags)
            {
                if (contextualTag.IsValid())
                {
                    if (!currentTags.TryGetValue(contextualTag.TagSet, out int currentUniqueId))
                    {
                        // TagSet not found : context is not appropriate
                        _checkedTagSets.Clear();
                        return false;
                    }
                    if(_checkedTagSets.ContainsKey(contextualTag.TagSet))
                    {
                        _checkedTagSets[contextualTag.TagSet] |= currentUniqueId == contextualTag.UniqueId;
                    }
                    else
                    {
                        _checkedTagSets.Add(contextualTag.TagSet, currentUniqueId == contextualTag.UniqueId);
                    }
                }
            }

            bool result = !_checkedTagSets.ContainsValue(false);
            // This scratch dictionary is reused across calls, so it is emptied before the result
            // is returned.
            _checkedTagSets.Clear();
            return result;
        }
        [SerializeField]
        private List<ContextualTag> _contextualTags = new List<ContextualTag>();
        private Dictionary<TagSet, bool> _checkedTagSets = new Dictionary<TagSet, bool>();
    }
}
