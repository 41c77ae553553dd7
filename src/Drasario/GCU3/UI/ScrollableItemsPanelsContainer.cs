/*
 * Hosts one ScrollableItemsPanel per page of ScrollableItemsData, with a TitledPipsGroup acting as
 * the page selector. Panels come first from _defaultPanels on first initialization, then from the
 * prefab as more pages are needed. They are only removed by DestroyPanels or on destruction, so
 * surplus panels simply stay hidden. Selecting a pip shows only the matching panel, updates the
 * title and raises PanelSelected. Button events from every panel are funnelled into this
 * container's own events. The InitializeFromData variants and PrewarmPoolFromDataAsync run
 * FirstInit before sizing; SetPanelsNumber called earlier would not include the default panels.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class ScrollableItemsPanelsContainer : MonoBehaviour
    {
        [SerializeField] private TitledPipsGroup _titledPipsGroup;
        [SerializeField] private ScrollableItemsPanel _scrollableItemsPanelPrefab;
        [SerializeField] private RectTransform _panelsContainer;
        /// <summary>
        /// Panels already placed in the hierarchy; they are registered before any instantiated
        /// ones, so they take the first page indices.
        /// </summary>
        [SerializeField] private List<ScrollableItemsPanel> _defaultPanels;

        /// <summary>
        /// Entry i displays page i and matches pip i.
        /// </summary>
        private List<ScrollableItemsPanel> _panelsList = new();
        private bool _initialized;
        
        private Action<ScrollableItemsPanel, int, bool> _panelSelectedEvent;
        private Action<ItemButton> _buttonPressedEvent;
        private Action<ItemButton> _buttonPreviewedEvent;
        private Action<ItemButton> _buttonSelectionRegainedEvent;
        private Action<GameObject> _buttonPreviewLostEvent;

        /// <summary>
        /// Null when there are no panels or when the pip index is -1 or past the panel count.
        /// </summary>
        public ScrollableItemsPanel CurrentPanel
        {
            get
            {
                int panelCount = _panelsList.Count;
                if (panelCount > 0)
                {
                    int currentPageIndex = _titledPipsGroup.PipsGroup.GetCurrentTabIndex();
                    if (currentPageIndex < panelCount && currentPageIndex >= 0)
                    {
                        return _panelsList[currentPageIndex];
                    }
                }
                
                return null;
            }
        }
        
        /// <summary>
        /// Each add removes the handler first, so repeated subscriptions do not cause duplicate
        /// calls; the other events follow the same pattern.
        /// </summary>
        public event Action<ScrollableItemsPanel, int, bool> PanelSelected
        {
            add
            { 
                _panelSelectedEvent -= value;
                _panelSelectedEvent += value;
            }
            
            remove
            {
                _panelSelectedEvent -= value;
            }
        }

        public event Action<ItemButton> ButtonPressed
        {
            add
            {
                _buttonPressedEvent -= value;
                _buttonPressedEvent += value;
            }
            
            remove
            {
                _buttonPressedEvent -= value;
            }
        }
        
        public event Action<ItemButton> ButtonPreviewed
        {
            add
            {
                _buttonPreviewedEvent -= value;
                _buttonPreviewedEvent += value;
            }
            
            remove
            {
                _buttonPreviewedEvent -= value;
            }
        }
        
        public event Action<ItemButton> ButtonSelectionRegained
        {
            add
            {
                _buttonSelectionRegainedEvent -= value;
                _buttonSelectionRegainedEvent += value;
            }
            
            remove
            {
                _buttonSelectionRegainedEvent -= value;
            }
        }
        
        public event Action<GameObject> ButtonPreviewLost
        {
            add
            {
                _buttonPreviewLostEvent -= value;
                _buttonPreviewLostEvent += value;
            }
            
            remove
            {
                _buttonPreviewLostEvent -= value;
            }
        }

        /// <summary>
        /// Only indices past the end are rejected here. The order is visibility, then title and
        /// selection refresh, then the event, so listeners see the new panel already shown.
        /// </summary>
        private void OnTabSelected(Tab tab, int index, bool isStart)
        {
            if (index >= _panelsList.Count)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Incorrect panel index {index}");
                return;
            }
            
            SetCorrectVisiblePanel(index);

            ScrollableItemsPanel scrollableItemsPanel = _panelsList[index];
            UpdatePanelUI(scrollableItemsPanel);
            _panelSelectedEvent?.Invoke(scrollableItemsPanel, index, isStart);
        }

        public void OnButtonPressed(ItemButton itemButton)
        {
            _buttonPressedEvent?.Invoke(itemButton);
        }
        
        public void OnButtonPreviewed(ItemButton itemButton)
        {
            _buttonPreviewedEvent?.Invoke(itemButton);
        }
        
        public void OnButtonSelectionRegained(ItemButton itemButton)
        {
            _buttonSelectionRegainedEvent?.Invoke(itemButton);
        }

        public void OnButtonPreviewLost(GameObject newGameObject)
        {
            _buttonPreviewLostEvent?.Invoke(newGameObject);
        }

        #region Public Methods
        
        /// <summary>
        /// Example: with 3 pages and 2 default panels, FirstInit registers both, SetPanelsNumber
        /// instantiates 1 more and sets 3 pips. Panels beyond the page count keep their previous
        /// data.
        /// </summary>
        public void InitializeFromData(in ScrollableItemsData data, bool useLoopNavigation = false, InputSystemUIInputModule inputModule = null)
        {
            if (!_initialized)
            {
                FirstInit();
            }
            IReadOnlyList<ScrollableItemsDataPage> dataPagesList = data.DataPagesList;
            int dataGroupsCount = dataPagesList.Count;

            SetPanelsNumber(dataGroupsCount, ref _panelsList);

            // The index is read after SetPanelsNumber, so it reflects the resized pip row.
            int currentPageIndex = _titledPipsGroup.PipsGroup.GetCurrentTabIndex();
            
            for (int i = 0; i < dataGroupsCount; i++)
            {
                ScrollableItemsPanel panel = _panelsList[i];
                ScrollableItemsDataPage page = dataPagesList[i];
                
                panel.SetUpInputModule(inputModule);
                
                IPageData pageData = page.PageData;
                if (pageData != null)
                {
                    panel.SetPageUIData(pageData);
                }
                
                panel.InitializeFromData(page, useLoopNavigation);
                
                // Only the panel on the current pip gets its title and selection refreshed; the
                // others are refreshed when their pip is selected.
                if (i == currentPageIndex)
                {
                    UpdatePanelUI(panel);
                }
            }
        }

        /// <summary>
        /// Async version of InitializeFromData. Each panel is awaited in turn, with a per-frame budget
        /// forwarded to the panel.
        /// </summary>
        public async Task InitializeFromDataAsync(ScrollableItemsData data, bool useLoopNavigation = false, InputSystemUIInputModule inputModule = null, int perFramePerPanelBudget = 8)
        {
            // Unlike the synchronous version, missing data returns without touching any panel.
            if (data == null || data.DataPagesList == null)
            {
                return;
            }

            if (!_initialized)
            {
                FirstInit();
            }

            IReadOnlyList<ScrollableItemsDataPage> dataPagesList = data.DataPagesList;
            int dataGroupsCount = dataPagesList.Count;

            SetPanelsNumber(dataGroupsCount, ref _panelsList);

            int currentPageIndex = _titledPipsGroup.PipsGroup.GetCurrentTabIndex();

            for (int i = 0; i < dataGroupsCount; i++)
            {
                // The count is checked again on each pass because the list can be cleared, for
                // example by DestroyPanels, while an earlier panel is being awaited.
                if (i >= _panelsList.Count)
                {
                    break;
                }

                ScrollableItemsPanel panel = _panelsList[i];
                ScrollableItemsDataPage page = dataPagesList[i];

                panel.SetUpInputModule(inputModule);

                IPageData pageData = page.PageData;
                if (pageData != null)
                {
                    panel.SetPageUIData(pageData);
                }

                // Panels are initialized one after another, each finishing before the next one
                // starts.
                await panel.InitializeFromDataAsync(page, useLoopNavigation, perFramePerPanelBudget);

                if (i == currentPageIndex && _panelsList != null)
                {
                    UpdatePanelUI(panel);
                }
            }
        }

        /// <summary>
        /// Makes sure enough panels exist for the given data and lets each panel prewarm its pool from its page.
        /// </summary>
        public async Task PrewarmPoolFromDataAsync(ScrollableItemsData data, int perFramePerPanelBudget = 4)
        {
            // Only pool prewarming happens here. Page UI data, the input module and item
            // initialization are left to the InitializeFromData variants.
            if (data == null || data.DataPagesList == null)
            {
                return;
            }

            if (!_initialized)
            {
                FirstInit();
            }

            IReadOnlyList<ScrollableItemsDataPage> dataPagesList = data.DataPagesList;
            int dataPagesCount = dataPagesList.Count;

            // Panels are created and pips resized here too, so a later InitializeFromData call
            // with the same page count adds no panels.
            SetPanelsNumber(dataPagesCount, ref _panelsList);

            for (int i = 0; i < dataPagesCount; i++)
            {
                if (i >= _panelsList.Count)
                {
                    break;
                }

                await _panelsList[i].PrewarmPoolFromPageAsync(dataPagesList[i], perFramePerPanelBudget);
            }
        }

        /// <summary>
        /// Never removes panels and always returns true. Example: with 4 panels, a count of 2 and
        /// the current pip at 1, the pips shrink to 2 while all 4 panels stay in the list; panel 1
        /// is shown and panels 0, 2 and 3 are hidden.
        /// </summary>
        public bool SetPanelsNumber(in int wantedPanelsCount, ref List<ScrollableItemsPanel> panelsList)
        {
            int currentPanelCount = panelsList.Count;
            
            for (int i = currentPanelCount; i < wantedPanelsCount; i++)
            {
                ScrollableItemsPanel itemsPanel = AddPanel();
                InitPanel(itemsPanel, ref panelsList);
            }
            
            _titledPipsGroup.PipsGroup.SetTabsNumber(wantedPanelsCount);
            // If the pip index is -1, the visibility pass hides every panel.
            SetCorrectVisiblePanel(_titledPipsGroup.PipsGroup.GetCurrentTabIndex());
            
            return true;
        }

        public bool TrySelectNext()
        {
            return _titledPipsGroup.PipsGroup.TrySelectNext();
        }

        public bool TrySelectPrevious()
        {
            return _titledPipsGroup.PipsGroup.TrySelectPrevious();
        }

        public void SelectFirstPanel()
        {
            _titledPipsGroup.PipsGroup.SetIndex(0);
        }

        #endregion

        #region Private Methods

        private ScrollableItemsPanel AddPanel()
        {
            // The new panel is parented under _panelsContainer; FirstInit and event hookup are
            // done separately in InitPanel.
            return Instantiate(_scrollableItemsPanelPrefab, _panelsContainer);
        }

        private void UpdatePanelUI(in ScrollableItemsPanel panel)
        {
            // The title changes only when the page data provides a localized title key; otherwise
            // the previous title stays.
            if (panel.PageData is ILocalizedTitleUIDataProvider providerUI)
            {
                _titledPipsGroup.SetTitleLocalizationKey(providerUI.TitleLocalizedKey);
            }
      
            panel.RefreshSelection();
        }

        /// <summary>
        /// Manages the panels visibility.
        /// </summary>
        private void SetCorrectVisiblePanel(int index)
        {
            int panelsCount = _panelsList.Count;

            // Negative indices pass this check and leave every panel hidden.
            if (index >= panelsCount)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>($"Incorrect panel index {index}");
                return;
            }
            
            for (int i = 0; i < panelsCount; i++)
            {
                ScrollableItemsPanel panel = _panelsList[i];
                bool shouldBeVisible = i == index;

                if (shouldBeVisible == true && panel.gameObject.activeSelf == false)
                {
                    panel.gameObject.SetActive(true);
                }
                else if (shouldBeVisible == false && panel.gameObject.activeSelf == true)
                {
                    panel.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Uses the first active panel found; SetCorrectVisiblePanel keeps at most one panel
        /// active.
        /// </summary>
        public Selectable GetFirstSelectable()
        {
            int panelsCount = _panelsList.Count;
            for (int i = 0; i < panelsCount; i++)
            {
                ScrollableItemsPanel panel = _panelsList[i];
            
                if (panel.gameObject.activeSelf)
                {
                    return panel.GetFirstSelectable();
                }
            }
            
            return null;
        }
        
        public ItemButton GetFirstItemButton()
        {
            int panelsCount = _panelsList.Count;
            for (int i = 0; i < panelsCount; i++)
            {
                ScrollableItemsPanel panel = _panelsList[i];
            
                if (panel.gameObject.activeSelf)
                {
                    return panel.GetFirstItemButton();
                }
            }
            
            return null;
        }

        public void RefreshAllItemButtonList()
        {
            // All buttons are gathered first and then refreshed in one pass.
            List<ItemButton> allItemButtonList = new List<ItemButton>();
            
            int panelsCount = _panelsList.Count;
            for (int i = 0; i < panelsCount; i++)
            {
                ScrollableItemsPanel panel = _panelsList[i];
                allItemButtonList.AddRange(panel.GetAllItemButtonList());
            }

            foreach (ItemButton itemButton in allItemButtonList)
            {
                itemButton.Refresh();
            }
        }
        
        public void SetFirstSelectable()
        {
            Selectable selectable = GetFirstSelectable();

            if (selectable != null)
            {
                selectable.Select();
            }
        }

        #endregion

        #region Bind Methods
        
        private void OnEnable()
        {
            // Pip selections made while this object is disabled are not handled, because the
            // subscription exists only between OnEnable and OnDisable.
            _titledPipsGroup.PipsGroup.TabSelected += OnTabSelected;
        }

        private void OnDisable()
        {
            if (_titledPipsGroup != null && _titledPipsGroup.PipsGroup != null)
            {
                _titledPipsGroup.PipsGroup.TabSelected -= OnTabSelected;   
            }
        }

        #endregion

        #region Clear/Cache Methods

        /// <summary>
        /// Detaches from the pip group and from every panel's button events, then forgets the
        /// panels without destroying their GameObjects.
        /// </summary>
        private void OnDestroy()
        {
            _panelSelectedEvent = null;
            _buttonPressedEvent = null;
            _buttonPreviewedEvent = null;
            _buttonSelectionRegainedEvent = null;
            _buttonPreviewLostEvent = null;
            
            if (_titledPipsGroup != null && _titledPipsGroup.PipsGroup != null)
            {
                _titledPipsGroup.PipsGroup.TabSelected -= OnTabSelected;   
            }

            if (_panelsList != null)
            {
                int panelsCount = _panelsList.Count;
            
                for (int i = 0; i < panelsCount; i++)
                {
                    ScrollableItemsPanel panel = _panelsList[i];

                    if (panel != null)
                    {
                        panel.ButtonPressed -= OnButtonPressed;
                        panel.ButtonPreviewed -= OnButtonPreviewed;
                        panel.ButtonSelectionRegained -= OnButtonSelectionRegained;
                        panel.ButtonPreviewLost -= OnButtonPreviewLost;
                    }
                }
                
                _panelsList.Clear();
            }
        }

        /// <summary>
        /// Default panels are destroyed as well. _initialized stays true, so a later initialization
        /// does not re-register them and instantiates every panel from the prefab instead.
        /// </summary>
        public void DestroyPanels()
        {
            if (_panelsList != null)
            {
                int panelsCount = _panelsList.Count;
            
                for (int i = 0; i < panelsCount; i++)
                {
                    ScrollableItemsPanel panel = _panelsList[i];

                    if (panel != null)
                    {
                        panel.ButtonPressed -= OnButtonPressed;
                        panel.ButtonPreviewed -= OnButtonPreviewed;
                        panel.ButtonSelectionRegained -= OnButtonSelectionRegained;
                        panel.ButtonPreviewLost -= OnButtonPreviewLost;
                        
                        Destroy(panel.gameObject);
                    }
                }
                
                _panelsList.Clear();
            }
        }
        
        #endregion
        
        #region First Init

        /// <summary>
        /// The panel runs its own FirstInit before its button events are forwarded and before it
        /// takes the next index in the list.
        /// </summary>
        private void InitPanel(ScrollableItemsPanel panel, ref List<ScrollableItemsPanel> panelsList)
        {
            panel.FirstInit();
            panel.ButtonPressed += OnButtonPressed;
            panel.ButtonPreviewed += OnButtonPreviewed;
            panel.ButtonSelectionRegained += OnButtonSelectionRegained;
            panel.ButtonPreviewLost += OnButtonPreviewLost;
            panelsList.Add(panel);
        }
        
        /// <summary>
        /// Runs at most once, because _initialized is checked by every caller and set here.
        /// </summary>
        private void FirstInit()
        {
            if (_defaultPanels != null)
            {
                foreach (ScrollableItemsPanel panel in _defaultPanels)
                {
                    InitPanel(panel, ref _panelsList);
                }   
            }

            _initialized = true;
        }
        
        #endregion
    }
}
