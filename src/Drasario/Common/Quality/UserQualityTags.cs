using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Describes Tags selected by user.
    /// Shall the user select "AUTO" tag, then it simply consist in a ContextualTag requesting tag clearing, as another Tag Set may handle quality differrently.
    /// </summary>
    [System.Serializable]
    public class UserQualityTags
    {
        /// <summary>
        /// Actual tag set by the user.
        /// </summary>
        public ContextualTag UserTag => _userTag;

        /// <summary>
        /// The default tag has no TagSet, so it is invalid and MergeTags ignores it. An AUTO clear
        /// order is ignored the same way.
        /// </summary>
        [SerializeField]
        private ContextualTag _userTag = new ContextualTag();
    }
}
