/*
 * Manages a row of pip tabs backed by a TabGroup. SetTabsNumber sizes the row: it reuses tabs
 * created earlier, instantiates more from a prefab when needed, and deactivates extras instead of
 * destroying them. It can also hide the whole row when only one pip or none is needed. Tab
 * selections from the TabGroup are re-raised through TabSelected, and visibility changes through
 * UIEnableChanged. GetCurrentTabIndex maps the TabGroup's current tab back to its position in the
 * created list.
 */
using System;
using System.Collections.Generic;
using Drasario.CoreUI;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class PipsGroup : MonoBehaviour
    {
        [SerializeField] private TabGroup _tabGroup;
        [SerializeField] private Tab _tabPrefab;
        [SerializeField] private bool _interactableTabs = true;
        [SerializeField] private bool _hideIfOnePip = true;
        /// <summary>
        /// Every tab created here, in creation order, so list index equals pip index; tabs are only
        /// deactivated, never removed, until destruction.
        /// </summary>
        private List<Tab> _runtimeTabList = new();
        
        private Action<Tab, int, bool> _tabSelectedEvent;
        private Action<PipsGroup, bool> _uiEnableChangedEvent;
        
        private bool _uiEnabled = true;

        public bool UIEnabled => _uiEnabled;
        
        public event Action<Tab, int, bool> TabSelected
        {
            // Removing before adding means a handler subscribed twice is still invoked once per
            // selection.
            add
            { 
                _tabSelectedEvent -= value;
                _tabSelectedEvent += value;
            }
            
            remove
            {
                _tabSelectedEvent -= value;
            }
        }
        
        public event Action<PipsGroup, bool> UIEnableChanged
        {
            add
            {
                _uiEnableChangedEvent -= value;
                _uiEnableChangedEvent += value;
            }
            
            remove
            {
                _uiEnableChangedEvent -= value;
            }
        }

        private void OnTabSelected(Tab tab, int index, bool isStart)
        {
            _tabSelectedEvent?.Invoke(tab, index, isStart);
        }
        
        private void Awake()
        {
            // Paired with the unsubscribe in OnDestroy, so the forwarding lasts for the whole life
            // of the component.
            _tabGroup.TabSelected += OnTabSelected;
        }
        
        #region Public Methods
        
        public void SetTabsNumber(in int neededTabsCount)
        {
            // Hiding runs first over the existing tabs only. Example: with 5 tabs and a count of
            // 3, tabs 3 and 4 are deactivated and nothing is created; with a count of 7, all 5
            // stay active and 2 more are instantiated.
            HideUnusedTabs(neededTabsCount);
            InstanciateMissingTabs(neededTabsCount);

            // With _hideIfOnePip set, a count of 0 or 1 deactivates the whole group. EnableUI
            // raises its event even when the state does not change.
            if (_hideIfOnePip && neededTabsCount <= 1)
            {
                EnableUI(false);
            }
            else
            {
                EnableUI(true);
            }
        }

        public void SetIndex(in int index)
        {
            _tabGroup.SetCurrentTab(index);
        }

        public bool TrySelectNext()
        {
            return _tabGroup.TrySelectNext();
        }

        public bool TrySelectPrevious()
        {
            return _tabGroup.TrySelectPrevious();
        }
        
        /// <summary>
        /// Returns -1 when the TabGroup has no current tab or when that tab is not one of the tabs
        /// created here.
        /// </summary>
        public int GetCurrentTabIndex()
        {
            Tab currentTab = _tabGroup.GetCurrentTab();
            if (currentTab == null)
            {
                return -1;
            }

            int runtimeTabCount = _runtimeTabList.Count;
            for (int i = 0; i < runtimeTabCount; i++)
            {
                if (currentTab == _runtimeTabList[i])
                {
                    return i;
                }
            }

            return -1;
        }
        
        #endregion
        
        #region Private Methods

        private void EnableUI(bool uiEnabled)
        {
            _uiEnabled = uiEnabled;
            // Deactivating this GameObject also hides every pip under it.
            gameObject.SetActive(uiEnabled);
            _uiEnableChangedEvent?.Invoke(this, uiEnabled);
        }
        
        private void InstanciateMissingTabs(in int neededTabsCount)
        {
            int currentInstanciatedTabCount = _runtimeTabList.Count;

            if (neededTabsCount <= currentInstanciatedTabCount)
            {
                return;
            }

            List<Tab> tabList = new();
            RectTransform rect = gameObject.GetComponent<RectTransform>();
            
            for (int i = currentInstanciatedTabCount; i < neededTabsCount; i++)
            {
                // worldPositionStays is true, so the prefab's world transform is kept; the local
                // scale is reset to one further down.
                Tab newTab = Instantiate(_tabPrefab, rect, true);
                
                RectTransform tabRect = newTab.GetComponent<RectTransform>();

                if (_interactableTabs == false)
                {
                    // Non-interactable pips only show the page state and cannot be clicked or
                    // navigated to.
                    Selectable tabButton = newTab.gameObject.GetComponent<Selectable>();

                    if (tabButton != null)
                    {
                        tabButton.interactable = false;
                    }
                }
                
                tabList.Add(newTab);
                tabRect.localScale = Vector3.one;
            }
            
            // The same batch goes into both lists in the same order, which keeps the indices here
            // aligned with the TabGroup's.
            _runtimeTabList.AddRange(tabList);
            _tabGroup.AddDynamicTabList(tabList);
        }

        private void HideUnusedTabs(in int neededTabsCount)
        {
            int runtimeTabCount = _runtimeTabList.Count;
            for (int i = 0; i < runtimeTabCount; i++)
            {
                Tab tab = _runtimeTabList[i];
                
                bool shouldBeVisible = i < neededTabsCount;
                // A tab is toggled only when its state differs, which avoids needless activation
                // changes.
                if (tab.gameObject.activeSelf != shouldBeVisible)
                {
                    tab.gameObject.SetActive(shouldBeVisible);
                }
            }
        }

        #endregion

        #region Clear/Cache Methods
        
        /// <summary>
        /// Clears subscribers and the tab list, and detaches from the TabGroup if it still exists.
        /// </summary>
        private void OnDestroy()
        {
            _tabSelectedEvent = null;
            _uiEnableChangedEvent = null;
            _runtimeTabList?.Clear();
            
            if (_tabGroup != null)
            {
                _tabGroup.TabSelected -= OnTabSelected;   
            }
        }
        
        #endregion
    }
}
