using System;
using System.Collections.Generic;
using Drasario.Common.Quality.Debug;
using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Directs the application about usable Quality.
    /// Qualities can be defined in editor : in which context are they to be used?
    /// and Quality controllers can be defined in editor : how to trigger Tag-swap
    /// </summary>
    [Serializable]
    [HelpURL("https://docs.example/wiki/spaces/EN/pages/826212542/Quality+System+-+Overall+architecture")]
    public class QualityManager : IGenericManager<QualityManager>
    {
        /// <summary>
        /// Occurs whenever any tag has changed.
        /// Helps triggering re-asking quality, however this should not be the way to react to changed quality.
        /// </summary>
        public event Action TagsChanged
        {
            // Removing before adding keeps a handler subscribed at most once, however often it is
            // added.
            add { _tagsChangedEvent -= value; _tagsChangedEvent += value; }
            remove { _tagsChangedEvent -= value; }
        }

        /// <summary>
        /// Provides debugging interfaces (request errors and logs, lists all known qualities and tag sets, simulate tag change).
        /// </summary>
        public QualityManagerDebugHandler DebugHandler => _debugHandler;

        /// <summary>
        /// Provides logging interfaces.
        /// </summary>
        public QualityManagerLogger Logger => _logger;

        /// <summary>
        /// Attempts to get the most appropriate Quality of specified type.
        /// </summary>
        /// <typeparam name="t_quality">Quality type</typeparam>
        /// <param name="userQualityTags">User set tags (read from options)</param>
        /// <returns>the Quality of specified type, an instance with default config if none has been exposed</returns>
        public static t_quality GetQuality<t_quality>(UserQualityTags userQualityTags = null) where t_quality : class, IQuality
        {
            // Without an instance, or when nothing matches, a new default instance is created on
            // every call.
            if (HasInstance)
            {
                // _workingTags is static and rebuilt on every call, so its contents hold only
                // until the next call. The user tag overrides the current tag of its own set.
                MergeTags(Instance._currentTagsGetter?.Invoke(), userQualityTags, ref _workingTags);
                // The first appropriate entry wins, so list order sets priority.
                foreach (ContextualQuality contextualQuality in Instance._allQualities)
                {
                    if (contextualQuality.IsAppropriate<t_quality>(_workingTags))
                    {
                        return contextualQuality.Quality as t_quality;
                    }
                }
                Instance.DebugHandler?.FireError_QualityNotFound<t_quality>(_workingTags);
            }

            // ScriptableObject types have to go through CreateInstance. Other types need a public
            // parameterless constructor for Activator.
            if (typeof(ScriptableObject).IsAssignableFrom(typeof(t_quality)))
            {
                return ScriptableObject.CreateInstance(typeof(t_quality)) as t_quality;
            }
            return Activator.CreateInstance<t_quality>();
        }

        /// <summary>
        /// Gets a copy of all current tags.
        /// </summary>
        /// <returns>new dictionary containing current tags, or empty dictionary if tags are not yet set</returns>
        public static Dictionary<TagSet, int> CopyCurrentTags()
        {
            if(HasInstance && Instance._currentTagsGetter != null)
            {
                // A copy is returned, so callers can change it without touching manager state.
                return new Dictionary<TagSet, int>(Instance._currentTagsGetter());
            }
            return new Dictionary<TagSet, int>();
        }

        #region Internal class
        /// <summary>
        /// Event fired whenever a tag has been set.
        /// </summary>
        /// <param name="toggledTag">new tag</param>
        /// <param name="askingController">event originator (if available)</param>
        public delegate void TagToggledEventHandler(ContextualTag toggledTag, IQualityController askingController);
        /// <summary>
        /// Getter for current tags.
        /// </summary>
        /// <returns>all current tags</returns>
        public delegate Dictionary<TagSet, int> TagsDictionaryGetter();
        #endregion Internal class

        #region Unity callbacks
        protected override void Start()
        {
            base.Start();
            _inhibitTagChangedEvent = true; // Here, we don't want to trigger "Tags Changed" event : we ensure we are able to provide a proper tag list before proceeding.

            // With a debug handler, the getter it returns stands in for GetCurrentTags and can
            // fire change events itself.
            _currentTagsGetter = _debugHandler != null ?
                _debugHandler.Start(_tagSets.ToArray(), GetCurrentTags, FireTagsChangedEvent) :
                GetCurrentTags;

            // Controllers may call ToggleTag while registering. The inhibition above keeps those
            // calls from firing one event each.
            foreach (QualityController qualityController in _allControllers)
            {
                qualityController.Register(ToggleTag);
            }

            _inhibitTagChangedEvent = false;
            FireTagsChangedEvent(); // After event inhibition, always enable "Tags Changed" event to ensure we both update qualities we might have failed to find, and provide a proper context the first time we ever ask for a quality.
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _debugHandler?.Delete();
        }
        #endregion Unity callbacks

        #region Operations on updated emphasized asset
        /// <summary>
        /// Gets current tag for a given tag set.
        /// </summary>
        /// <param name="tagSet">Tag set to query on</param>
        /// <returns>null if tag set is not registered or current tag Id is invalid (corresponding to no tag in the set), resolved Tag in the set otherwise</returns>
        public Tag GetCurrentTag(TagSet tagSet)
        {
            // _currentTagsGetter is only assigned in Start, so calling this earlier throws a
            // NullReferenceException.
            if (_currentTagsGetter.Invoke().TryGetValue(tagSet, out int tagUniqueId))
            {
                return tagSet.FindTag(tagUniqueId);
            }
            return null;
        }

        Dictionary<TagSet, int> GetCurrentTags()
        {
            return _currentTags;
        }

        /// <summary>
        /// Merges current tags and the user tag into mergedTags.
        /// mergedTags is cleared, filled with current tags, then the user tag (if valid) overrides the tag of its tag set.
        /// </summary>
        /// <param name="currentTags">Current tags, used as basis</param>
        /// <param name="userQualityTags">User tags, which have priority</param>
        /// <param name="mergedTags">merged tags</param>
        private static void MergeTags(Dictionary<TagSet, int> currentTags, UserQualityTags userQualityTags, ref Dictionary<TagSet, int> mergedTags)
        {
            mergedTags.Clear();
            if (currentTags != null)
            {
                foreach (KeyValuePair<TagSet, int> currentTag in currentTags)
                {
                    // Entries are copied rather than the dictionary shared, so the user override
                    // never alters the manager's current tags.
                    mergedTags[currentTag.Key] = currentTag.Value;
                }
            }

            ContextualTag userTag = userQualityTags?.UserTag;
            if (userTag?.IsValid() == true)
            {
                // An invalid user tag, including an AUTO clear order, leaves current tags as they
                // are. Other tag sets then decide the quality.
                mergedTags[userTag.TagSet] = userTag.UniqueId;
            }
        }
        #endregion Operations on updated emphasized asset

        #region Private operations

        private void FireTagsChangedEvent()
        {
            if (_inhibitTagChangedEvent) { return; }
            _debugHandler?._TagsChanged();
            _tagsChangedEvent?.Invoke();
        }

        private void ToggleTag(ContextualTag tag, IQualityController askingController)
        {
            if (tag.ShallClear())
            {
                // Clearing removes the set entirely, so any context requiring that set then fails.
                _currentTags.Remove(tag.TagSet);
            }
            else
            {
                _currentTags[tag.TagSet] = tag.UniqueId;
            }
            FireTagsChangedEvent();
        }
        #endregion Private operations

        /// <summary>
        /// Contains all ContextualQuality that have been setup.
        /// This list is sorted : first will be evaluated prior to last.
        /// </summary>
        [Tooltip("Contains all ContextualQuality that have been setup. This list is sorted : first will be evaluated prior to last.")]
        [SerializeField] private List<ContextualQuality> _allQualities = new List<ContextualQuality>();
        /// <summary>
        /// Contains all IQualityController.
        /// </summary>
        [Tooltip("Contains all IQualityController.")]
        [SerializeField] private List<QualityController> _allControllers = new List<QualityController>();
        /// <summary>
        /// All tags we want to handle in the project.
        /// </summary>
        [Tooltip("All tags we want to handle in the project.")]
        [SerializeField] private List<TagSet> _tagSets = new List<TagSet>();

        /// <summary>
        /// Debug handler, allowing to view and modify current values
        /// </summary>
        [Tooltip("Debug handler, allowing to view and modify current values")]
        [SerializeField] private QualityManagerDebugHandler _debugHandler = new QualityManagerDebugHandler();

        /// <summary>
        /// Logger, allowing to modify logging rules, for debug purposes
        /// </summary>
        [Tooltip("Logger, allowing to modify logging rules, for debug purposes")]
        [SerializeField] private QualityManagerLogger _logger = new QualityManagerLogger();

        private event Action _tagsChangedEvent;
        private TagsDictionaryGetter _currentTagsGetter;
        private Dictionary<TagSet, int> _currentTags = new Dictionary<TagSet, int>();
        private bool _inhibitTagChangedEvent;
        /// <summary>
        /// Shared by every GetQuality call regardless of instance, and refilled on each call.
        /// </summary>
        private static Dictionary<TagSet, int> _workingTags = new Dictionary<TagSet, int>();
    }
}
