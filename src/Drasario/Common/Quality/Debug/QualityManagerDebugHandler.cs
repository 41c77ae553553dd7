/*
 * Lets a debug menu override the quality manager's current tag for each tag set. When enabled,
 * Start returns GetDebugCurrentTags in place of the manager's own getter, so the manager reads
 * _debugCurrentTags; when disabled, the manager's getter comes back unchanged. Each tag set gets a
 * TagDebugData with a dropdown. Enforced sets keep the value chosen here, and unenforced ones are
 * copied from the manager's getter each time _TagsChanged runs. User picks and SetDebugCurrentTags
 * change the dictionary and then call the manager's change callback, so Start must run before
 * either of them.
 */
using Drasario.Common;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Common.Quality.Debug
{
    [Serializable]
    [UseVisualElements]
    public class QualityManagerDebugHandler : IDeletable
    {
        #region Internal Classes
        /// <summary>
        /// UI state for one tag set: its dropdown, the image used as a red/green enforced
        /// indicator, and whether the set is enforced.
        /// </summary>
        private class TagDebugData
        {
            public TagSet TagSet;
            public IDebugMenuDropDown DebugDropDown;
            public Image DebugDropDownImage;

            private bool _enforced; // Is this tag type enforced ?
            public bool Enforced
            {
                get => _enforced;
                // Setting the flag also recolors the indicator when an image is attached: red for
                // enforced, green for following the manager.
                set 
                {
                    _enforced = value;
                    if(DebugDropDownImage != null)
                        DebugDropDownImage.color = _enforced ? Color.red : Color.green;
                }
            }

            public TagDebugData(TagSet tagSet)
            {
                TagSet = tagSet;
            }
        }
        #endregion
        #region Nested Types & Constants
        private const string DEBUGMENU_PAGE_NAME = "Quality";
        /// <summary>
        /// These two entries are appended after the tag names, so Unset sits at index Tags.Length
        /// and Restore Ingame at Tags.Length + 1.
        /// </summary>
        private const string DEBUGMENU_UNSET_TAG = "Unset";
        private const string DEBUGMENU_RESTORE_TAG = "Restore Ingame";
        #endregion
        #region Fields
        // Enable the debug handler (allow to debug)
        [SerializeField]
        private bool _enabled = true;
        // At start, enforce those tagsets, so that no other controller can modify them.
        [Tooltip("Tags in that list will be enforced at game start, and no other controller will be able to modify those. Go to the ingame DebugMenu if you want to modify such tags.")]
        [SerializeField]
        private List<ContextualTag> _enforcedTags = new List<ContextualTag>();
        // Internal Data
        private QualityManager _manager; // Cache the quality manager
        private QualityManager.TagsDictionaryGetter _internalCurrentTagsGetter; // Function called on manager to update tags
        private Action _fireTagsChangedEvent; // Callback called when the debug menu make change, to tell the quality manager tags have been modified
        private List<TagDebugData> _tagsDebugData = new List<TagDebugData>(); // Stores debug data about tag types (TagSets)
        private Dictionary<TagSet, int> _debugCurrentTags = new Dictionary<TagSet, int>(); // Internal tags dictionary (returned by GetDebugCurrentTags, updated when a tag is enforced/unset/restored)
        // UI Access
        private IDebugMenuPage _debugPage;
        /// <summary>
        /// Raised while _TagsChanged writes dropdown selections, so OnDropdownSelectionChanged
        /// ignores any resulting callback instead of enforcing that value.
        /// </summary>
        private bool _ignoreDropDownSelectionChanged;
        #endregion
        #region Properties
        public bool Enabled => _enabled;
        #endregion
        #region Main Methods (from the quality manager)
        public void Delete()
        {
            // Clears the dictionary, removes the page from the debug menu if a menu still exists,
            // and drops the references obtained in Start.
            _debugCurrentTags?.Clear();
            if (_debugPage != null)
            {
                if (BaseSceneSingleton<IDebugMenu, SingletonNotAutoCreatable>.HasInstance)
                {
                    BaseSceneSingleton<IDebugMenu, SingletonNotAutoCreatable>.Instance.RemovePage(_debugPage);
                }
                _debugPage = null;
            }

            _tagsDebugData = null;
            _internalCurrentTagsGetter = null;
            _fireTagsChangedEvent = null;
            _manager = null;
        }
        public QualityManager.TagsDictionaryGetter Start(TagSet[] tagSets, QualityManager.TagsDictionaryGetter internalCurrentTagsGetter, Action fireTagsChangedEvent)
        {
            // Cached even when disabled, because the disabled branch of SetDebugCurrentTags still
            // passes it as log context.
            _manager = BaseSceneSingleton<QualityManager, SingletonNotAutoCreatable>.Instance;
            if (_enabled)
            {
                _internalCurrentTagsGetter = internalCurrentTagsGetter;
                _fireTagsChangedEvent = fireTagsChangedEvent;
                // Debug data is created before the page so that tags enforced at start already
                // show their value and red indicator when the dropdowns are built.
                CreateTagsDebugData(tagSets);
                ConstructDebugPage();
                
                // The manager is handed a getter over _debugCurrentTags, so enforced values take
                // precedence over its own tags.
                return GetDebugCurrentTags;
            }
            return internalCurrentTagsGetter;
        }

        internal void _TagsChanged()
        {
            foreach (var tagDebugData in _tagsDebugData)
            {
                Tag debugCurrentTag;
                // Unenforced sets copy the manager's current tag; enforced sets keep their stored
                // ID, and show Unset when no ID is stored.
                if (!tagDebugData.Enforced)
                    debugCurrentTag = ApplyTagFromManager(tagDebugData.TagSet);
                else
                    debugCurrentTag = _debugCurrentTags.TryGetValue(tagDebugData.TagSet, out var enforcedId) ? tagDebugData.TagSet.FindTag(enforcedId) : null;

                // The flag brackets the selection write so that the change is not treated as a
                // user pick.
                _ignoreDropDownSelectionChanged = true;
                if (tagDebugData.DebugDropDown != null)
                    tagDebugData.DebugDropDown.SelectedItem = debugCurrentTag != null ? debugCurrentTag.Name : DEBUGMENU_UNSET_TAG;
                _ignoreDropDownSelectionChanged = false;
            }
        }
        /// <summary>
        /// Returns the internal _debugCurrentTags dictionary.
        /// </summary>
        public Dictionary<TagSet, int> GetDebugCurrentTags()
        {
            return _debugCurrentTags;
        }
        /// <summary>
        /// This copies the list from the argument, and do not reference the argument to save memory.
        /// </summary>
        public bool SetDebugCurrentTags(
            List<ContextualTag> enforcedTags,
            [CallerFilePath] string callerFilePath = null,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0
        )
        {
            if (_enabled)
            {
                QualityManagerLogger.Log($"External setup of enforced tags : {enforcedTags.ToEnumerationString()}",
                    LogType.Log,
                    _manager,
                    callerFilePath, callerMemberName, callerLineNumber
                );
                // Every tag is enforced first and the change event fires once afterwards; tags
                // whose ID is not in their set are skipped by EnforceTag.
                foreach (var setupTag in enforcedTags)
                {
                    EnforceTag(setupTag.TagSet, setupTag.UniqueId);
                }
                _fireTagsChangedEvent();
                return true;
            }
            else
            {
                QualityManagerLogger.Log(
                    $"This method has no effect if called when the DebugHandler is disabled.",
                    LogType.Warning,
                    _manager
                );
                return false;
            }
        }
        internal void FireError_QualityNotFound<t_quality>(Dictionary<TagSet, int> workingTags) where t_quality : class, IQuality
        {
            // Turns each working tag into its name through FindTag for the error message.
            List<string> tagNames = workingTags.ConvertAll(workingTag =>
                workingTag.Key.FindTag(workingTag.Value).Name
            );
            QualityManagerLogger.Log($"It seems no {typeof(t_quality).Name} was found ! Check tags and controllers, we should always have one appropriate. Current tags : {tagNames.ToEnumerationString()}.",
                LogType.Error,
                _manager
            );
        }
        #endregion
        #region Main Methods
        private void CreateTagsDebugData(TagSet[] tagSets)
        {
            _tagsDebugData.Clear();
            foreach (var tagSet in tagSets)
            {
                var tagDebugData = new TagDebugData(tagSet);
                // The entry is added before EnforceTag runs, because EnforceTag looks it up in
                // _tagsDebugData to mark it enforced.
                _tagsDebugData.Add(tagDebugData);

                // Only the first configured entry for a tag set is used.
                var enforcedTag = _enforcedTags.Find(tag => tag.TagSet == tagSet);
                if (enforcedTag != null)
                {
                    EnforceTag(enforcedTag.TagSet, enforcedTag.UniqueId);
                }
            }
        }
        private Tag ApplyTagFromManager(TagSet tagSet)
        {
            // When the manager has no entry for the set, idx keeps its default value and FindTag
            // decides the result. A null tag removes the set from the debug dictionary, so it
            // reads as unset.
            _internalCurrentTagsGetter().TryGetValue(tagSet, out var idx);
            var tag = tagSet.FindTag(idx);
            if(tag != null)
                _debugCurrentTags[tagSet] = tag.UniqueId;
            else
                _debugCurrentTags.Remove(tagSet);
            return tag;
        }
        private void ConstructDebugPage()
        {
            // Without a debug menu no page or dropdowns are built, and _debugPage stays null.
            if(BaseSceneSingleton<IDebugMenu, SingletonNotAutoCreatable>.Instance != null)
            {
                _debugPage = BaseSceneSingleton<IDebugMenu, SingletonNotAutoCreatable>.Instance.GetPage(DEBUGMENU_PAGE_NAME);
                foreach (var debugData in _tagsDebugData)
                {
                    var tagset = debugData.TagSet;

                    // Get all tag names in a list
                    var tags = tagset.Tags;
                    var tagNames = new List<string>(tags.Length + 1);
                    foreach (var tagInSet in tags)
                        tagNames.Add(tagInSet.Name);
                    // Items are the tag names in set order, then Unset, then Restore Ingame; with
                    // 3 tags the indices are 0–2, then 3, then 4.
                    tagNames.Add(DEBUGMENU_UNSET_TAG);

                    // Create the dropdown widget
                    tagNames.Add(DEBUGMENU_RESTORE_TAG);
                    var dropdown = _debugPage.AddDropDown(tagset.name, tagNames);
                    debugData.DebugDropDown = dropdown;
                    // The first Image found under the dropdown becomes the enforced indicator.
                    debugData.DebugDropDownImage = dropdown.gameObject.GetComponentInChildren<Image>();

                    // Initialize the dropdown selected item state
                    _debugCurrentTags.TryGetValue(tagset, out var uniqueId);
                    var tag = tagset.FindTag(uniqueId);
                    // Shows the value enforced during CreateTagsDebugData, or Unset.
                    dropdown.SelectedItem = tag != null ? tag.Name : DEBUGMENU_UNSET_TAG;

                    // Listening user inputs on the dropdown
                    dropdown.OnValueChanged.AddListener(
                        newValue => OnDropdownSelectionChanged(debugData, newValue)
                    );
                    debugData.DebugDropDownImage.color = debugData.Enforced ? Color.red : Color.green;
                }
            }
        }
        private void OnDropdownSelectionChanged(TagDebugData tagDebugData, int newValue)
        {
            if (_ignoreDropDownSelectionChanged)
                return;

            var tagSet = tagDebugData.TagSet;
            // With 3 tags, 3 is Unset and enforces the empty choice by removing the stored tag. 4
            // is Restore Ingame, which drops enforcement so the next _TagsChanged copies the
            // manager's value. 0–2 enforce that tag.
            if (newValue == tagSet.Tags.Length)
            {
                _debugCurrentTags.Remove(tagSet);
                tagDebugData.Enforced = true;
            }
            else if (newValue == tagSet.Tags.Length + 1)
            {
                tagDebugData.Enforced = false;
            }
            else
            {
                EnforceTag(tagSet, tagSet.Tags[newValue].UniqueId);
            }
            // Every handled selection notifies the manager through the callback given to Start.
            _fireTagsChangedEvent();
        }
        private void EnforceTag(TagSet tagSet, int uniqueId)
        {
            // An ID that is not in the set is ignored, leaving the dictionary and the enforced
            // state untouched.
            if(tagSet.HasTag(uniqueId))
            {
                _debugCurrentTags[tagSet] = uniqueId;
                _tagsDebugData.Find(debugData => debugData.TagSet == tagSet).Enforced = true;
            }
        }
        #endregion
    }
}
