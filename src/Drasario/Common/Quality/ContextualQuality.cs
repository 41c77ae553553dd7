using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Defines a contextual Quality
    /// </summary>
    [Serializable]
    public class ContextualQuality
    {
        /// <summary>
        /// Quality itself.
        /// This is an SO object.
        /// </summary>
        public Quality Quality => _quality;

        /// <summary>
        /// Checks whether this quality is appropriate with current working tags and desired type.
        /// </summary>
        /// <typeparam name="t_quality">desired type</typeparam>
        /// <param name="currentTags">working tags</param>
        /// <returns>true if quality type is requested and context is appropriate</returns>
        public bool IsAppropriate<t_quality>(Dictionary<TagSet, int> currentTags) where t_quality : IQuality
        {
            // A missing quality never matches. The type test also accepts subclasses of t_quality.
            if (_quality == null || !(_quality is t_quality))
            {
                return false;
            }
            return IsContextAppropriate(currentTags);
        }

        /// <summary>
        /// Checks whether this quality is appropriate with current working tags and desired type.
        /// </summary>
        /// <param name="qualityType">desired type</param>
        /// <param name="currentTags">working tags</param>
        /// <returns>true if quality type is requested and context is appropriate</returns>
        public bool IsAppropriate(Type qualityType, Dictionary<TagSet, int> currentTags)
        {
            // Same rule as the generic overload, with the type known only at run time.
            // IsAssignableFrom also accepts derived types.
            if (_quality == null || !qualityType.IsAssignableFrom(_quality.GetType()))
            {
                return false;
            }
            return IsContextAppropriate(currentTags);
        }

        /// <summary>
        /// Checks whether this quality's context is appropriate with current tags
        /// </summary>
        /// <param name="currentTags">current tags</param>
        /// <returns>true if context ok</returns>
        private bool IsContextAppropriate(Dictionary<TagSet, int> currentTags)
        {
            // No context means the quality fits any tags. Such an entry early in the manager's
            // list wins over every later entry of the same type.
            if (_context == null) { return true; }
            return _context.Checks(currentTags);
        }

        [Tooltip("Reference to actual Quality")]
        [SerializeField] private Quality _quality;
        [Tooltip("Context in which this Quality is to be used")]
        [SerializeField] private QualityContext _context;
    }
}
