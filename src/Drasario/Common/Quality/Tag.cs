using System;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Defines a single tag, uniquely identified inside a TagSet.
    /// </summary>
    [Serializable]
    public class Tag
    {
        /// <summary>
        /// Unique identifier of this Tag inside its parent TagSet.
        /// </summary>
        public int UniqueId => _uniqueId;
        /// <summary>
        /// Name of this Tag, only used for debugging purposes
        /// </summary>
        public string Name => _name;

        /// <summary>
        /// Ids need only be unique within the parent TagSet. FindTag returns the first match, so a
        /// duplicate id is shadowed.
        /// </summary>
        [Tooltip("Identifier for this Tag. It is unique inside its containing TagSet.")]
        [SerializeField]
        private int _uniqueId;

        [SerializeField]
        private string _name = "";
    }
}
