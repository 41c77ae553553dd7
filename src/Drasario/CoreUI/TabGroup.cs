using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Scripting;

namespace Drasario.CoreUI
{
    /// <summary>
    /// A simple tab holder class to make a group of <see cref="Tab"/> and keep knowing about the current selection.<br/>
    /// This component is also iterable toward tabs.
    /// </summary>
    public class TabGroup : MonoBehaviour, IEnumerable<Tab>
    {
        #region Properties and variables

        [Tooltip("Static tabs that will be on the Runtime tab list.")]
        [FormerlySerializedAs("_tabList")]
        [SerializeField]
        private List<Tab> _staticTabList;
        [Tooltip("Allow to cycle on tabs.")]
        [SerializeField]
        private bool _isCyclic;
        [Tooltip("Default tab index.")]
        [SerializeField]
        private int _defaultSelectionIndex;

        [Tooltip("")]
        [SerializeField]
        private bool _useTransition;

        private List<Tab> _runtimeTabList;
        private int _currentTabIndex = 0;
        private bool _isInitialized = false;

        /// <summary>
        /// Backing delegate for TabSelected; the arguments are the tab, its index and whether this
        /// is the start pass.
        /// </summary>
        private Action<Tab, int, bool> _tabSelectedEvent;

        public event Action<Tab, int, bool> TabSelected
        {
            // Removing before adding keeps one handler from being subscribed twice.
            add { _tabSelectedEvent -= value; _tabSelectedEvent += value; }
            remove { _tabSelectedEvent -= value; }
        }

        /// <summary>
        /// First access creates the list and runs Initialize, so any getter can populate the tabs
        /// before OnEnable.
        /// </summary>
        protected List<Tab> RuntimeTabList
        {
            get
            {
                if (_runtimeTabList == null)
                {
                    _runtimeTabList = new List<Tab>();
                    Initialize();
                }

                return _runtimeTabList;
            }
        }

        public int TabCount
        {
            get
            {
                if (RuntimeTabList == null)
                {
                    return 0;
                }

                return RuntimeTabList.Count;
            }
        }

        //Getters
        public bool UseTransition { get { return _useTransition; } }

        #endregion

        /// <summary>
        /// Set and display the default tab.
        /// </summary>
        [Preserve]
        public void SelectDefaultTab()
        {
            SetCurrentTab(GetTabAtIndex(_defaultSelectionIndex));
        }

        /// <summary>
        /// Switch to next tab. Will cycle to the first index if <see cref="_isCyclic"/> is <see langword="true"/>.
        /// </summary>
        [Preserve]
        public void SelectNext()
        {
            TrySelectNext();
        }

        /// <summary>
        /// Switch to next tab. Will cycle to the first index if <see cref="_isCyclic"/> is <see langword="true"/>.
        /// </summary>
        /// <returns><see langword="true"/> if we cycled to a new tab.</returns>
        [Preserve]
        public bool TrySelectNext()
        {
            // An empty group never selects anything.
            if (TabCount <= 0)
            {
                return false;
            }

            // The candidate index walks forward from the current tab and skips inactive or
            // disabled tabs. Example: with 4 tabs, current 3 and cyclic, it
            // checks 0, 1 and 2. The loop ends on returning to the current index.
            int candidateTabIndex = _currentTabIndex;
            candidateTabIndex++;
            for (; _currentTabIndex != candidateTabIndex; candidateTabIndex++)
            {
                // Without cycling, reaching the end returns false and the current selection is
                // kept.
                if (candidateTabIndex >= TabCount)
                {
                    if (_isCyclic)
                    {
                        candidateTabIndex = 0;
                    }
                    else
                    {
                        return false;
                    }
                }

                var currentTab = GetTabAtIndex(candidateTabIndex);

                if (TabGroup.IsTabAvailable(currentTab))
                {
                    _currentTabIndex = candidateTabIndex;
                    UpdateSelection();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Switch to previous tab. Will cycle to the last index if <see cref="_isCyclic"/> is <see langword="true"/>.
        /// </summary>
        [Preserve]
        public void SelectPrevious()
        {
            TrySelectPrevious();
        }

        /// <summary>
        /// Switch to previous tab. Will cycle to the last index if <see cref="_isCyclic"/> is <see langword="true"/>.
        /// </summary>
        /// <returns><see langword="true"/> if we cycled to a new tab.</returns>
        [Preserve]
        public bool TrySelectPrevious()
        {
            if (TabCount <= 0)
            {
                return false;
            }

            // Mirror of TrySelectNext: walks backward and wraps to the last index only when
            // cyclic.
            int candidateTabIndex = _currentTabIndex;
            candidateTabIndex--;
            for (; _currentTabIndex != candidateTabIndex; candidateTabIndex--)
            {
                if (candidateTabIndex < 0)
                {
                    if (_isCyclic)
                    {
                        candidateTabIndex = TabCount - 1;
                    }
                    else
                    {
                        return false;
                    }
                }

                var currentTab = GetTabAtIndex(candidateTabIndex);

                if (TabGroup.IsTabAvailable(currentTab))
                {
                    _currentTabIndex = candidateTabIndex;
                    UpdateSelection();
                    return true;
                }
            }

            return false;
        }

        protected virtual void OnDestroy()
        {
            //Destroy previous runtime tabs
            if (_runtimeTabList != null)
            {
                // Removes only the tabs added at runtime; static tabs are kept.
                ClearRuntimeTabList();

                _runtimeTabList = null;
            }

            //Nothing should be register
            _tabSelectedEvent = null;
        }

        /// <summary>
        /// The first enable builds the list; later enables reapply the current selection.
        /// </summary>
        protected virtual void OnEnable()
        {
            Initialize();
        }

        /// <summary>
        /// Set the given tab as the current one and display it.
        /// </summary>
        /// <paramref name="tab">The new selected tab.</paramref>
        public void SetCurrentTab(Tab tab)
        {
            // An unknown tab gives -1, which is logged as out of range and ignored.
            SetCurrentTab(GetTabIndex(tab));
        }

        /// <summary>
        /// Set the given tab index as the current one and display it.
        /// </summary>
        /// <paramref name="index">Index of the selected tab in the list.</paramref>
        public void SetCurrentTab(int index)
        {
            if (!IsIndexInRange(index))
            {
                Common.IDrasarioLogger.LogError<CoreUITags>(string.Format("index({0}) is out of range({1})", index, TabCount));
                return;
            }

            _currentTabIndex = index;
            UpdateSelection();
        }

        /// <summary>
        /// Set the given tab as the default selection.
        /// </summary>
        /// <paramref name="tab">The new selected tab.</paramref>
        public void SetDefaultTab(Tab tab)
        {
            SetDefaultIndex(GetTabIndex(tab));
        }

        /// <summary>
        /// Set the given tab as the default selection.
        /// </summary>
        /// <paramref name="index">Index of the selected tab in the list.</paramref>
        public void SetDefaultIndex(int index)
        {
            // Accepts only an index that exists now, so a default can't point past the current
            // list.
            if (!IsIndexInRange(index))
            {
                Common.IDrasarioLogger.LogError<CoreUITags>(string.Format("index({0}) is out of range({1})", index, TabCount));
                return;
            }
            _defaultSelectionIndex = index;
        }

        /// <summary>
        /// Get the currently selected <see cref="Tab"/>.
        /// </summary>
        public Tab GetCurrentTab()
        {
            return GetTabAtIndex(_currentTabIndex);
        }

        /// <summary>
        /// Get the <see cref="Tab"/> at the given index.
        /// </summary>
        public Tab GetTabAtIndex(int index)
        {
            // An empty list returns null silently, without logging an error.
            if (TabCount == 0)
            {
                return null;
            }
            if (!IsIndexInRange(index))
            {
                Common.IDrasarioLogger.LogError<CoreUITags>(string.Format("index({0}) is out of range({1})", index, TabCount));
                return null;
            }

            return RuntimeTabList[index];
        }

        /// <summary>
        /// Get the given <paramref name="tab"/> index.
        /// </summary>
        /// <paramref name="tab">The tab to find the index which its associated with.</paramref>
        public int GetTabIndex(Tab tab)
        {
            for (int i = 0; i < TabCount; i++)
            {
                // Compares with Unity's equality, so a destroyed tab matches null.
                if (tab == GetTabAtIndex(i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Add all the given tabs for runtime-selection.
        /// </summary>
        public void AddDynamicTabList(List<Tab> tabList)
        {
            // Throws on a null list; null entries are skipped.
            int tabListCount = tabList.Count;
            for (int i = 0; i < tabListCount; i++)
            {
                Tab tab = tabList[i];
                if (tab != null)
                {
                    AddDynamicTab(tab);
                }
            }
        }

        /// <summary>
        /// Add <paramref name="tab"/> to the allow selection.
        /// </summary>
        /// <param name="tab">The instantiate tab</param>
        public void AddDynamicTab(Tab tab)
        {
            if (tab == null)
            {
                //Nothing to do
                return;
            }

            // Duplicates are logged and rejected, so each tab is listed once.
            if (RuntimeTabList.Contains(tab))
            {
                Common.IDrasarioLogger.LogError<CoreUITags>("tab(" + tab.name + ") already contained.");
                return;
            }

            //Register to a tabGroup to be enabled/disabled based on it
            tab.RegisterTabGroup(this);

            RuntimeTabList.Add(tab);

            // Every addition reapplies the selection to all tabs.
            UpdateSelection();
        }

        /// <summary>
        /// Remove all runtime <see cref="Tab"/>. Preset tabs are not removed.
        /// </summary>
        public void RemoveAllDynamicTabs()
        {
            if (TabCount == 0)
            {
                //Nothing to remove
                return;
            }

            //Start after the preset (static) tabs, which come first in the runtime list
            int minIndex = _staticTabList.Count;
            for (int i = RuntimeTabList.Count - 1; i >= minIndex; i--)
            {
                RemoveDynamicTab(GetTabAtIndex(i));
            }

            //Now clear it
            RuntimeTabList.Clear();
        }

        /// <summary>
        /// Remove a <see cref="Tab"/> from runtime-selection.
        /// </summary>
        /// <param name="tab">The instantiate tab</param>
        public void RemoveDynamicTab(Tab tab)
        {
            if (tab == null)
            {
                Common.IDrasarioLogger.LogWarning<CoreUITags>("A null tab can't be removed.");
                return;
            }

            if (_staticTabList != null)
            {
                if (_staticTabList.Contains(tab))
                {
                    Common.IDrasarioLogger.LogWarning<CoreUITags>("Static tab should not be removed.");
                    return;
                }
            }

            if (!RuntimeTabList.Contains(tab))
            {
                Common.IDrasarioLogger.LogWarning<CoreUITags>("The tab is not contained in dynamics tab.");
                return;
            }

            int tabIndex = GetTabIndex(tab);
            RuntimeTabList.Remove(tab);
            // The removed tab leaves the group shown unselected.
            tab.SetSelectionState(false, false);
            tab.UnregisterTabGroup();

            // When the removed tab sat at or before the selection, the selection moves back one,
            // not below 0, and is applied to the tabs left.
            if (tabIndex <= _currentTabIndex)
            {
                _currentTabIndex = Mathf.Max(_currentTabIndex - 1, 0);
                UpdateSelection();
            }
        }

        public IEnumerator<Tab> GetEnumerator()
        {
            return RuntimeTabList.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #region Utility

        private void Initialize()
        {
            if (!_isInitialized)
            {
                if (_runtimeTabList == null)
                {
                    _runtimeTabList = new List<Tab>();
                }
                AddDynamicTabList(_staticTabList);

                // A default index outside the list falls back to 0.
                _currentTabIndex = IsIndexInRange(_defaultSelectionIndex) ? _defaultSelectionIndex : 0;

                // The start pass sets every tab's state with isStart true, so no transitions play
                // at start.
                ResetSelection();

                _isInitialized = true;
            }
            else
            {
                UpdateSelection();
            }
        }

        /// <summary>
        /// Every tab gets its state with isStart true, and one event fires, with a null tab if the
        /// index matched nothing.
        /// </summary>
        protected void ResetSelection()
        {
            Tab currentTab = null;
            for (int i = 0; i < TabCount; i++)
            {
                Tab tab = GetTabAtIndex(i);
                bool selected;
                if (i == _currentTabIndex)
                {
                    selected = true;
                    currentTab = tab;
                }
                else
                {
                    selected = false;
                }
                tab?.SetSelectionState(selected, true);
            }

            if(_tabSelectedEvent != null)
            {
                _tabSelectedEvent(currentTab, _currentTabIndex, true);
            }
        }

        protected void UpdateSelection()
        {
            //Set the current tab selected state
            Tab currentTab = GetTabAtIndex(_currentTabIndex);
            if (currentTab != null)
            {
                currentTab.SetSelectionState(true, false);

                //Trigger Event
                if (_tabSelectedEvent != null)
                {
                    _tabSelectedEvent(currentTab, _currentTabIndex, false);
                }
            }

            //Disable other tabs
            for (int i = 0; i < TabCount; i++)
            {
                Tab tab = GetTabAtIndex(i);

                if (i != _currentTabIndex)
                {
                    // Assumes every listed tab is non-null; SetSelectionState ignores tabs whose
                    // state is unchanged.
                    tab.SetSelectionState(false, false);
                }
            }
        }

        private void ClearRuntimeTabList()
        {
            RemoveAllDynamicTabs();
        }

        private bool IsIndexInRange(int index)
        {
            return index >= 0 && index < TabCount;
        }

        internal static bool IsTabAvailable(in Tab currentTab)
        {
            // A tab counts as available only if its own object is active and the component is
            // enabled; a parent's state is not checked.
            return currentTab != null && currentTab.gameObject.activeSelf && currentTab.enabled;
        }

        #endregion
    }
}
