using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Controls a Quality.
    /// Qualities can be defined in the inspector to specify which Quality needs to be used in which context (tags).
    /// Quality controllers register to specific external events to update the ContextualQualityManager's tags.
    /// </summary>
    public abstract class QualityController : MonoBehaviour, IQualityController
    {
        /// <summary>
        /// Attempts to register a new listener : The QualityController must attempt to register to a set of events.
        /// Once any of these events is triggered, it must call the tagsChanged callback.
        /// </summary>
        /// <param name="tagToggledEventHandler">callback to be triggered to request a new TagSet, which would consequently modify contextual quality</param>
        public abstract void Register(QualityManager.TagToggledEventHandler tagToggledEventHandler);
    }
}
