/*
 * Builds a scrollable list of item buttons and separators from a page of data elements, reusing
 * pooled instances, and passes selection and press activity on to listeners. Callers run FirstInit
 * once, may prewarm the pools with PrewarmPoolFromPageAsync, then fill the list with
 * InitializeFromData or its async variant. Filling returns every shown object to its pool, takes
 * one object per element in order, initializes each one and links the first and last buttons for
 * wrap-around navigation. _itemsList holds the shown objects in element order and is what the
 * selection, navigation and scrolling lookups search. Selection changes come from a custom input
 * module attached through SetUpInputModule and become preview, preview-lost and selection-regained
 * events.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Inputs;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Drasario.Common;
using System.Threading.Tasks;

namespace Drasario.GCU3.UI
{
    public sealed class ScrollableItemsPanel : MonoBehaviour
    {
        /// <summary>
        /// Number of Update calls after a teleport in which the scroll is moved again toward the
        /// target.
        /// </summary>
        private const int AUTO_SCROLL_UPDATE_COUNT = 3;
        /// <summary>
        /// Default count of pool instances created before PrewarmPoolFromPageAsync yields.
        /// </summary>
        private const int PREWARM_PER_FRAME_BUDGET = 4;
        /// <summary>
        /// Default count of elements initialized before InitializeFromDataAsync yields.
        /// </summary>
        private const int ACTIVATION_PER_FRAME_BUDGET = 8;

        [SerializeField] private RectTransform _itemsContainer;
        [SerializeField] private TitledSeparator _titledSeparatorPrefab;
        [SerializeField] private TitledSeparator _tallTitledSeparatorPrefab;
        [SerializeField] private GameObject _separatorPrefab;
        [SerializeField] private ItemButton _defaultItemButtonPrefab;
        [SerializeField] private ScrollRect _scrollRect;
        [SerializeField] private ScrollRectTranslator _scrollRectTranslator;

        /// <summary>
        /// Button instances set in the inspector; FirstInit puts them into the button pool before
        /// any new instance is created.
        /// </summary>
        [SerializeField] private List<ItemButton> _defaultItemButtons;

        [SerializeField] private GameObject _loadingGameobject;

        private InputSystemCustomUIInputModule _inputModule;

        private IPageData _pageData;

        /// <summary>
        /// Every object currently shown, buttons and separators mixed, in the same order as the
        /// page elements. Selection, navigation and scrolling lookups search this list.
        /// </summary>
        private List<GameObject> _itemsList = new List<GameObject>();
        /// <summary>
        /// The typed active lists record which pool each shown object goes back to. PoolItems uses
        /// them, because _itemsList alone does not say which pool an object belongs to.
        /// </summary>
        private List<ItemButton> _activeItemButtons = new List<ItemButton>();
        private List<GameObject> _activeSeparators = new List<GameObject>();
        private List<TitledSeparator> _activeTitledSeparators = new List<TitledSeparator>();
        private List<TitledSeparator> _activeTallTitledSeparators = new List<TitledSeparator>();
        /// <summary>
        /// The panel object last passed to the preview logic. It is compared with the next
        /// selection to tell a regained selection from a new preview.
        /// </summary>
        private GameObject _previewedButtonGameObject;

        /// <summary>
        /// The last selected item button of this panel. GetFirstSelectable and GetDefaultItemButton
        /// prefer it, so focus comes back to where the user left it.
        /// </summary>
        private ItemButton _lastSelectedtemButton;
        private RectTransform _currentAutoScrollRectTransform;
        /// <summary>
        /// Counts down the remaining Update calls that repeat the scroll toward
        /// _currentAutoScrollRectTransform.
        /// </summary>
        private int _autoScrollNextUpdateCounter;

        private Queue<ItemButton> _itemButtonPool;
        private Queue<GameObject> _sepearatorPool;
        private Queue<TitledSeparator> _defaultTiltedSeparatorPool;
        private Queue<TitledSeparator> _tallTitledSeparatorPool;

        private bool _initialized;

        private LayoutGroup _itemsContainerLayoutGroup;
        private ContentSizeFitter _itemsContainerSizeFitter;

        private Action<ItemButton> _buttonPressedEvent;
        private Action<ItemButton> _buttonPreviewedEvent;
        private Action<ItemButton> _buttonSelectionRegainedEvent;
        private Action<GameObject> _buttonPreviewLostEvent;

        public IPageData PageData => _pageData;

        public event Action<ItemButton> ButtonPressed
        {
            add
            {
                // Removing before adding keeps at most one copy of a handler. Adding the same
                // handler twice still gives one invocation per press.
                _buttonPressedEvent -= value;
                _buttonPressedEvent += value;
            }
            remove => _buttonPressedEvent -= value;
        }

        public event Action<ItemButton> ButtonPreviewed
        {
            add
            {
                _buttonPreviewedEvent -= value;
                _buttonPreviewedEvent += value;
            }
            remove => _buttonPreviewedEvent -= value;
        }

        public event Action<ItemButton> ButtonSelectionRegained
        {
            add
            {
                _buttonSelectionRegainedEvent -= value;
                _buttonSelectionRegainedEvent += value;
            }
            remove => _buttonSelectionRegainedEvent -= value;
        }

        public event Action<GameObject> ButtonPreviewLost
        {
            add
            {
                _buttonPreviewLostEvent -= value;
                _buttonPreviewLostEvent += value;
            }
            remove => _buttonPreviewLostEvent -= value;
        }

        public void OnButtonPressed(ItemButton itemButton)
        {
            _buttonPressedEvent?.Invoke(itemButton);
        }

        private void OnSelectableChanged(GameObject oldGameObject, GameObject newGameObject)
        {
            // Selection changes that arrive while the panel is inactive in the hierarchy are
            // ignored. They update neither the remembered selection nor the preview events.
            if (gameObject?.activeInHierarchy == false)
            {
                return;
            }

            // Only item buttons of this panel become the remembered selection. Separators and objects outside
            // this panel still go on to the preview logic below.
            var newButton = newGameObject?.GetComponent<ItemButton>();
            if (newButton != null && _itemsList != null && _itemsList.Contains(newGameObject))
            {
                _lastSelectedtemButton = newButton;
            }

            SetupPreviewedButtonIfNeeded(newGameObject);
        }

        private void Update()
        {
            // Nothing is pending unless TeleportScrollToItemButton armed the counter with a
            // target.
            if (_autoScrollNextUpdateCounter <= 0 || _currentAutoScrollRectTransform == null)
            {
                return;
            }

            _autoScrollNextUpdateCounter--;
            // Each remaining Update moves the scroll toward the target without teleporting. The
            // countdown is 3, 2, 1; at 0 the target is cleared and Update stops translating.
            _scrollRectTranslator.TranslateTo(_currentAutoScrollRectTransform, teleport: false);

            if (_autoScrollNextUpdateCounter <= 0)
            {
                _currentAutoScrollRectTransform = null;
            }
        }

        private void OnEnable()
        {
            // The subscription is only made when a module is already known. SetUpInputModule
            // subscribes directly only while the panel is active, so this handles a later enable
            // and keeps a single subscription.
            if (_inputModule != null)
            {
                _inputModule.SelectableChanged += OnSelectableChanged;
            }
        }

        private void OnDisable()
        {
            if (_inputModule != null)
            {
                _inputModule.SelectableChanged -= OnSelectableChanged;
            }

            // Clearing the previewed object means the first selection after re-enabling is
            // reported as a new preview rather than as a regained selection.
            _previewedButtonGameObject = null;
        }

        /// <summary>
        /// Drops all listeners and references. Setting _itemsList to null is what
        /// InitializeFromDataAsync and SetupPreviewedButtonIfNeeded check to stop work that resumes
        /// after destruction.
        /// </summary>
        private void OnDestroy()
        {
            _buttonPressedEvent = null;
            _buttonPreviewedEvent = null;
            _buttonPreviewLostEvent = null;
            _buttonSelectionRegainedEvent = null;

            _pageData = null;
            _lastSelectedtemButton = null;
            _currentAutoScrollRectTransform = null;

            if (_inputModule != null)
            {
                _inputModule.SelectableChanged -= OnSelectableChanged;
                _inputModule = null;
            }

            if (_itemsList != null)
            {
                _itemsList.Clear();
                _itemsList = null;
            }

            if (_activeItemButtons != null)
            {
                // Buttons were subscribed when taken from the pool, so both active and pooled
                // buttons are unsubscribed here.
                foreach (var itemButton in _activeItemButtons)
                {
                    itemButton.ButtonPressed -= OnButtonPressed;
                }
                _activeItemButtons.Clear();
                _activeItemButtons = null;
            }

            if (_activeSeparators != null)
            {
                _activeSeparators.Clear();
                _activeSeparators = null;
            }

            if (_activeTitledSeparators != null)
            {
                _activeTitledSeparators.Clear();
                _activeTitledSeparators = null;
            }

            if (_activeTallTitledSeparators != null)
            {
                _activeTallTitledSeparators.Clear();
                _activeTallTitledSeparators = null;
            }

            if (_itemButtonPool != null)
            {
                foreach (var itemButton in _itemButtonPool)
                {
                    itemButton.ButtonPressed -= OnButtonPressed;
                }
                _itemButtonPool.Clear();
                _itemButtonPool = null;
            }

            if (_sepearatorPool != null)
            {
                _sepearatorPool.Clear();
                _sepearatorPool = null;
            }

            if (_defaultTiltedSeparatorPool != null)
            {
                _defaultTiltedSeparatorPool.Clear();
                _defaultTiltedSeparatorPool = null;
            }

            if (_tallTitledSeparatorPool != null)
            {
                _tallTitledSeparatorPool.Clear();
                _tallTitledSeparatorPool = null;
            }
        }

        public void FirstInit()
        {
            // Only the first call has any effect, so PrewarmPoolFromPageAsync can call this again
            // safely.
            if (_initialized)
            {
                return;
            }

            if (_defaultItemButtons != null)
            {
                _itemButtonPool ??= new Queue<ItemButton>();
                foreach (var button in _defaultItemButtons)
                {
                    _itemButtonPool.Enqueue(button);
                }
            }

            if (_itemsContainer != null)
            {
                // The layout group and size fitter are cached so SetLayoutBuildingEnabled can
                // switch them off while many children change.
                _itemsContainerLayoutGroup = _itemsContainer.GetComponent<LayoutGroup>();
                _itemsContainerSizeFitter = _itemsContainer.GetComponent<ContentSizeFitter>();
            }

            // The loading indicator starts hidden and is only shown during
            // PrewarmPoolFromPageAsync.
            SetLoadingEnabled(false);
            _initialized = true;
        }

        /// <summary>
        /// Appends a button at the end of the display order. GetOrCreateItemButton subscribes its
        /// press event, and PoolItems removes that subscription when the button is returned.
        /// </summary>
        public ItemButton AddItem()
        {
            var itemButton = GetOrCreateItemButton();
            _itemsList.Add(itemButton.gameObject);
            _activeItemButtons.Add(itemButton);

            return itemButton;
        }

        public GameObject AddSeparator()
        {
            var separator = GetOrCreateSeparator();
            _itemsList.Add(separator.gameObject);
            _activeSeparators.Add(separator);

            return separator;
        }

        /// <summary>
        /// Tall and default titled separators come from different prefabs and pools. The chosen
        /// list decides which pool PoolItems returns the separator to.
        /// </summary>
        public TitledSeparator AddTitledSeparator(bool isTall = false)
        {
            var separator = GetOrCreateTitledSeparator(isTall);
            _itemsList.Add(separator.gameObject);

            if (isTall)
            {
                _activeTallTitledSeparators.Add(separator);
            }
            else
            {
                _activeTitledSeparators.Add(separator);
            }

            return separator;
        }

        /// <summary>
        /// Runs in one go. Layout building is off while children are reused, activated and
        /// initialized, then turned back on, which rebuilds the layout immediately so sizes are
        /// correct in the same frame.
        /// </summary>
        public void InitializeFromData(in ScrollableItemsDataPage pageData, in bool useLoopNavigation)
        {
            _lastSelectedtemButton = null;
            _previewedButtonGameObject = null;

            // The in parameter needs a variable, so the local flag is reused for both the off and
            // the on call.
            bool state = false;
            SetLayoutBuildingEnabled(in state);

            // Earlier explicit wrap-around links are reset before objects are reused, so a button
            // that was first or last on the previous page does not keep them.
            RemoveExplicitNavigations();
            CreateNeededItemsAndHideUnused(in pageData);

            var elementsList = pageData.ElementsList;
            int elementsCount = elementsList.Count;

            // Carried from element to element: whether the previous element was a separator, and
            // whether the last separator seen was tall.
            bool previewIsSeparator = false;
            bool isSeparatorTall = false;
            ItemButton firstItemButton = null;
            ItemButton secondItemButton = null;

            for (int i = 0; i < elementsCount; i++)
            {
                var itemButton = InitializeElementAndGetButton(i, elementsList[i], ref previewIsSeparator, ref isSeparatorTall);
                if (itemButton != null)
                {
                    // The first and second item buttons are recorded for the wrap-around links.
                    // Separators return null and are skipped.
                    if (firstItemButton == null)
                    {
                        firstItemButton = itemButton;
                    }
                    else if (secondItemButton == null)
                    {
                        secondItemButton = itemButton;
                    }
                }
            }

            SetupLoopNavigation(useLoopNavigation, firstItemButton, secondItemButton);

            state = true;
            SetLayoutBuildingEnabled(in state);
        }

        /// <summary>
        /// Does the same work as InitializeFromData, but gives control back after every budget
        /// elements and leaves the layout components as they are. With budget 8 and 20 elements it
        /// yields after elements 8 and 16.
        /// </summary>
        public async Task InitializeFromDataAsync(ScrollableItemsDataPage pageData, bool useLoopNavigation, int perFrameBudget = ACTIVATION_PER_FRAME_BUDGET)
        {
            // A missing page or element list leaves the current list untouched.
            if (pageData == null || pageData.ElementsList == null)
            {
                return;
            }

            _lastSelectedtemButton = null;
            _previewedButtonGameObject = null;

            RemoveExplicitNavigations();
            CreateNeededItemsAndHideUnused(in pageData);

            var elementsList = pageData.ElementsList;
            int elementsCount = elementsList.Count;

            bool previewIsSeparator = false;
            bool isSeparatorTall = false;
            ItemButton firstItemButton = null;
            ItemButton secondItemButton = null;

            // The budget is kept at 1 or more. A requested value of 0 or less therefore yields
            // after every element.
            int budget = Mathf.Max(1, perFrameBudget);
            int frameCounter = 0;

            for (int i = 0; i < elementsCount; i++)
            {
                // Checked on every element because the panel may have been destroyed during a
                // yield, which sets _itemsList to null.
                if (_itemsList == null || _itemsContainer == null)
                {
                    return;
                }

                var itemButton = InitializeElementAndGetButton(i, elementsList[i], ref previewIsSeparator, ref isSeparatorTall);
                if (itemButton != null)
                {
                    if (firstItemButton == null)
                    {
                        firstItemButton = itemButton;
                    }
                    else if (secondItemButton == null)
                    {
                        secondItemButton = itemButton;
                    }
                }

                if (++frameCounter >= budget)
                {
                    frameCounter = 0;
                    await Task.Yield();
                }
            }

            // The same destruction check, made after the last yield and before navigation is
            // touched.
            if (_itemsList == null)
            {
                return;
            }

            SetupLoopNavigation(useLoopNavigation, firstItemButton, secondItemButton);
        }

        /// <summary>
        /// Relies on _itemsList holding at each index the object built for the element at that
        /// index. It activates that object, initializes it from the element and returns it only
        /// when it is an item button.
        /// </summary>
        private ItemButton InitializeElementAndGetButton(
            int index,
            IDataElement currentElement,
            ref bool previewIsSeparator,
            ref bool isSeparatorTall)
        {
            var obj = _itemsList[index];
            obj.SetActive(true);

            if (currentElement is IItemDataElement itemDataElement)
            {
                var itemButton = obj.GetComponent<ItemButton>();
                // If the object at this index has no ItemButton, the error is logged and the
                // element is treated as a non-button.
                if (itemButton == null)
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Item type Problem");
                    return null;
                }

                itemButton.Initialize(in itemDataElement);

                // The button shows its top separator area when the element before it was a
                // separator. For the elements tall separator, A, B: A gets (true, true) and B gets
                // (false, true), because only the separator flag is reset.
                itemButton.EnableTopSeparatorVisibilityRect(in previewIsSeparator, in isSeparatorTall);

                previewIsSeparator = false;
                return itemButton;
            }

            if (currentElement is SeparatorDataElement separatorDataElement)
            {
                previewIsSeparator = true;
                isSeparatorTall = separatorDataElement.IsTall;

                // Separators without a localized key are plain objects that need no setup. Those
                // with a key are titled separators and get their title from it.
                if (!string.IsNullOrEmpty(separatorDataElement.LocalizedKey))
                {
                    var titledSeparator = obj.GetComponent<TitledSeparator>();
                    var localizedKey = separatorDataElement.LocalizedKey;
                    titledSeparator.Initialize(in localizedKey);
                }
            }

            return null;
        }

        /// <summary>
        /// Creates wrap-around links between the first and last active item buttons. The first
        /// button's up goes to the last and its down to the second. The last button's up goes to
        /// the one before it and its down to the first.
        /// </summary>
        private void SetupLoopNavigation(bool useLoopNavigation, ItemButton firstItemButton, ItemButton secondItemButton)
        {
            GetLastItemButtons(out var lastItemButton, out var secondToLastItemButton);

            // Nothing is linked with fewer than two distinct buttons. With exactly two, each
            // button's up and down both point to the other.
            if ((useLoopNavigation)
                && (firstItemButton != lastItemButton)
                && firstItemButton != null
                && lastItemButton != null)
            {
                var firstSelectable = firstItemButton?.GetComponent<Selectable>();
                var secondSelectable = secondItemButton?.GetComponent<Selectable>();
                var lastSelectable = lastItemButton?.GetComponent<Selectable>();
                var secondToLastSelectable = secondToLastItemButton?.GetComponent<Selectable>();

                SetNavigation(in firstSelectable, in lastSelectable, in secondSelectable);
                SetNavigation(in lastSelectable, in secondToLastSelectable, in firstSelectable);
            }
        }

        public void SetPageUIData(IPageData pageUIData)
        {
            _pageData = pageUIData;
        }

        /// <summary>
        /// Order of preference: an item whose data marks itself as the first-selected override,
        /// then the remembered last selection, then the first item button in display order.
        /// </summary>
        public Selectable GetFirstSelectable()
        {
            Selectable firstSelectable = null;
            int itemsCount = _itemsList.Count;
            for (int i = 0; i < itemsCount; i++)
            {
                var itemButton = _itemsList[i]?.GetComponent<ItemButton>();
                if (itemButton == null)
                {
                    continue;
                }
                var selectable = itemButton.GetComponent<Selectable>();
                // Keeps the first button found as the fallback while the search for an override
                // goes on.
                firstSelectable ??= selectable;
                if (selectable != null && itemButton.ItemButtonData is IFirstSelectableOverrideItemData firstSelectableOverrideItemData
                    && firstSelectableOverrideItemData.IsFirstSelectedOverride)
                {
                    return selectable;
                }
            }

            if (_lastSelectedtemButton != null)
            {
                return _lastSelectedtemButton.GetComponent<Selectable>();
            }

            return firstSelectable;
        }

        /// <summary>
        /// Returns the panel's own live list, not a copy. It is cleared and refilled by the next
        /// initialization.
        /// </summary>
        public List<ItemButton> GetAllItemButtonList()
        {
            return _activeItemButtons;
        }

        public void TeleportScrollToDefaultItem()
        {
            TeleportScrollToItemButton(GetDefaultItemButton());
        }

        /// <summary>
        /// Snaps the scroll to the button's visibility rect at once, then arms Update to repeat the
        /// move for AUTO_SCROLL_UPDATE_COUNT more calls.
        /// </summary>
        private void TeleportScrollToItemButton(ItemButton itemButton)
        {
            if (itemButton == null)
            {
                return;
            }

            // Buttons without a ScrollRectItem or a visibility rect are ignored, and no scrolling
            // happens.
            var rectTransform = itemButton?.GetComponent<ScrollRectItem>()?.GetVisibilityRectTransform();
            if (rectTransform != null)
            {
                _currentAutoScrollRectTransform = rectTransform;
                _autoScrollNextUpdateCounter = AUTO_SCROLL_UPDATE_COUNT;
                _scrollRectTranslator.TranslateTo(_currentAutoScrollRectTransform, true);
            }
        }

        /// <summary>
        /// Returns the first entry of _itemsList that has an ItemButton, or null when the list
        /// holds none.
        /// </summary>
        public ItemButton GetFirstItemButton()
        {
            int itemsCount = _itemsList.Count;
            for (int i = 0; i < itemsCount; i++)
            {
                var itemButton = _itemsList[i]?.GetComponent<ItemButton>();
                if (itemButton == null)
                {
                    continue;
                }

                return itemButton;
            }

            return null;
        }

        /// <summary>
        /// Prefers the remembered selection, so a refresh scrolls back to where the user was.
        /// </summary>
        public ItemButton GetDefaultItemButton()
        {
            if (_lastSelectedtemButton != null)
            {
                return _lastSelectedtemButton;
            }

            return GetFirstItemButton();
        }

        /// <summary>
        /// Any earlier module is unsubscribed first. With no argument, the EventSystem's current
        /// module is used. A module that is not the custom type becomes null, and selection changes
        /// are then not tracked.
        /// </summary>
        public void SetUpInputModule(InputSystemUIInputModule inputModule = null)
        {
            if (_inputModule != null)
            {
                _inputModule.SelectableChanged -= OnSelectableChanged;
                _inputModule = null;
            }

            if (inputModule == null)
            {
                _inputModule = (EventSystem.current?.currentInputModule) as InputSystemCustomUIInputModule;
            }
            else
            {
                _inputModule = inputModule as InputSystemCustomUIInputModule;
            }

            // Subscribes only while the panel is active and enabled. Otherwise OnEnable subscribes
            // later, so the handler is never attached twice.
            if (isActiveAndEnabled && _inputModule != null)
            {
                _inputModule.SelectableChanged += OnSelectableChanged;
            }
        }

        /// <summary>
        /// Returns every shown object to its pool and deactivates it. Each active list is filled
        /// only through a GetOrCreate method, which creates the matching pool, so every queue used
        /// here exists whenever it has something to take back.
        /// </summary>
        private void PoolItems()
        {
            foreach (var itemButton in _activeItemButtons)
            {
                // Undoes the subscription made when the button was taken, so pooled buttons report
                // no presses.
                itemButton.ButtonPressed -= OnButtonPressed;
                _itemButtonPool.Enqueue(itemButton);
            }
            _activeItemButtons.Clear();

            foreach (var titledSeparator in _activeTitledSeparators)
            {
                _defaultTiltedSeparatorPool.Enqueue(titledSeparator);
            }
            _activeTitledSeparators.Clear();

            foreach (var tallTitledSeparator in _activeTallTitledSeparators)
            {
                _tallTitledSeparatorPool.Enqueue(tallTitledSeparator);
            }
            _activeTallTitledSeparators.Clear();

            foreach (var separator in _activeSeparators)
            {
                _sepearatorPool.Enqueue(separator);
            }
            _activeSeparators.Clear();

            foreach (var go in _itemsList)
            {
                go.SetActive(false);
            }
            _itemsList.Clear();
        }

        /// <summary>
        /// Starts from an empty _itemsList because PoolItems clears it. It then takes one object
        /// per item or separator element, in element order; queues hand back the oldest returned
        /// instance first.
        /// </summary>
        private void CreateNeededItemsAndHideUnused(in ScrollableItemsDataPage pageData)
        {
            PoolItems();

            var elementsList = pageData.ElementsList;
            int elementsCount = elementsList.Count;
            int itemListCount = _itemsList.Count;

            for (int i = itemListCount; i < elementsCount; i++)
            {
                var currentElement = elementsList[i];

                if (currentElement is IItemDataElement)
                {
                    AddItem();
                    continue;
                }

                if (currentElement is SeparatorDataElement separator)
                {
                    if (string.IsNullOrEmpty(separator.LocalizedKey))
                    {
                        AddSeparator();
                    }
                    else
                    {
                        AddTitledSeparator(separator.IsTall);
                    }
                }
            }

            for (int i = elementsCount; i < itemListCount; i++)
            {
                _itemsList[i]?.SetActive(false);
            }

            // Reused objects keep their old place under the container. Moving each listed object
            // to the end, in list order, makes the child order match the element order.
            foreach (var obj in _itemsList)
            {
                obj.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Navigation is a struct, so the copy is changed and assigned back. Every listed
        /// selectable goes back to automatic navigation.
        /// </summary>
        private void RemoveExplicitNavigations()
        {
            int lastIndex = _itemsList.Count - 1;
            for (int i = 0; i <= lastIndex; i++)
            {
                var selectable = _itemsList[i]?.GetComponent<Selectable>();
                if (selectable != null)
                {
                    var newNavigation = selectable.navigation;
                    newNavigation.mode = Navigation.Mode.Automatic;
                    selectable.navigation = newNavigation;
                }
            }
        }

        /// <summary>
        /// Scans backward and counts only active objects with an ItemButton. It stops once two are
        /// found; when there are fewer, the missing results stay null.
        /// </summary>
        private void GetLastItemButtons(out ItemButton lastItemButton, out ItemButton secondToLastItemButton)
        {
            lastItemButton = null;
            secondToLastItemButton = null;
            int lastIndex = _itemsList.Count - 1;
            for (int i = lastIndex; i >= 0; i--)
            {
                var itemButton = _itemsList[i]?.GetComponent<ItemButton>();
                if (itemButton != null && itemButton.gameObject.activeSelf)
                {
                    if (lastItemButton == null)
                    {
                        lastItemButton = itemButton;
                        continue;
                    }

                    secondToLastItemButton = itemButton;
                    return;
                }
            }
        }

        private bool IsDataCompatibleWithCreatedItems(in ScrollableItemsDataPage pageData)
        {
            var elementsList = pageData.ElementsList;
            int elementsCount = elementsList.Count;
            int itemListCount = _itemsList.Count;
            int count = Math.Min(elementsCount, itemListCount);
            for (int i = 0; i < count; i++)
            {
                var element = elementsList[i];
                var elementGO = _itemsList[i];
                if (element is IItemDataElement)
                {
                    if (elementGO.GetComponent<ItemButton>() == null)
                    {
                        return false;
                    }
                }
                else if (element is SeparatorDataElement)
                {
                    if (elementGO.GetComponent<ItemButton>() != null)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Turns a selection change into an event. No selection raises preview-lost with null, and
        /// an object outside the panel raises preview-lost with that object. A panel separator
        /// raises nothing. A panel button raises previewed, or selection-regained when it is the
        /// same object and data as last time.
        /// </summary>
        private void SetupPreviewedButtonIfNeeded(in GameObject newSelectedGameObject)
        {
            if (_itemsList == null)
            {
                return;
            }

            if (newSelectedGameObject == null)
            {
                _buttonPreviewLostEvent?.Invoke(null);
                return;
            }

            // Returns before the remembered preview is updated. If focus goes from button A to an
            // outside object and back to A with the same data, the return counts as regained, not
            // previewed.
            if (!_itemsList.Contains(newSelectedGameObject))
            {
                _buttonPreviewLostEvent?.Invoke(newSelectedGameObject);
                return;
            }

            var previewedButtonGameObject = _previewedButtonGameObject;
            // Updated before the ItemButton check, so selecting a separator also replaces the
            // remembered object.
            _previewedButtonGameObject = newSelectedGameObject;

            var itemButton = newSelectedGameObject.GetComponent<ItemButton>();

            if (itemButton == null)
            {
                return;
            }

            if (previewedButtonGameObject == newSelectedGameObject)
            {
                var prevButton = previewedButtonGameObject.GetComponent<ItemButton>();
                if (prevButton.ItemButtonData == null && itemButton.ItemButtonData == null)
                {
                    _buttonSelectionRegainedEvent?.Invoke(itemButton);
                    return;
                }

                // The object casts force a reference comparison, so only the same data instance
                // counts as unchanged. Data that was replaced on the same button raises previewed.
                if (prevButton.ItemButtonData != null && itemButton.ItemButtonData != null
                    && (object)prevButton.ItemButtonData == (object)itemButton.ItemButtonData)
                {
                    _buttonSelectionRegainedEvent?.Invoke(itemButton);
                    return;
                }
            }

            _buttonPreviewedEvent?.Invoke(itemButton);
        }

        /// <summary>
        /// With a selectable found, it runs the preview logic, scrolls to it and selects it.
        /// Otherwise it previews the first button and scrolls to the default one, but only if no
        /// selection is remembered.
        /// </summary>
        public void RefreshSelection()
        {
            var selectable = GetFirstSelectable();
            if (selectable != null)
            {
                var goSelectable = selectable.gameObject;
                SetupPreviewedButtonIfNeeded(goSelectable);
                TeleportScrollToItemButton(selectable.GetComponent<ItemButton>());
                selectable.Select();
            }
            else
            {
                var firstItemButton = GetFirstItemButton();
                if (firstItemButton != null)
                {
                    var goButton = firstItemButton.gameObject;
                    SetupPreviewedButtonIfNeeded(goButton);
                }

                if (_lastSelectedtemButton == null)
                {
                    TeleportScrollToDefaultItem();
                }
            }
        }

        /// <summary>
        /// Switches the selectable to explicit navigation with the given up and down targets; a
        /// null selectable is skipped.
        /// </summary>
        private static void SetNavigation(in Selectable selectable, in Selectable selectableOnUp, in Selectable selectableOnDown)
        {
            if (selectable == null)
            {
                return;
            }

            var selectableNavigation = selectable.navigation;
            selectableNavigation.mode = Navigation.Mode.Explicit;
            selectableNavigation.selectOnUp = selectableOnUp;
            selectableNavigation.selectOnDown = selectableOnDown;
            selectable.navigation = selectableNavigation;
        }

        private void SetLayoutBuildingEnabled(in bool enabled)
        {
            if (_itemsContainerLayoutGroup != null)
            {
                _itemsContainerLayoutGroup.enabled = enabled;
            }

            if (_itemsContainerSizeFitter != null)
            {
                _itemsContainerSizeFitter.enabled = enabled;
            }

            // Turning layout back on forces an immediate rebuild, so positions are final before
            // any scroll is computed in the same frame.
            if (enabled && _itemsContainer != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_itemsContainer);
            }
        }

        private void SetLoadingEnabled(bool enabled)
        {
            if (_loadingGameobject == null)
            {
                return;
            }

            _loadingGameobject.SetActive(enabled);
        }

        /// <summary>
        /// Counts the elements of each kind on the page, then creates inactive instances until each
        /// pool plus its active list reaches that count. For example, 10 items with 3 active and 2
        /// pooled buttons creates 5 buttons.
        /// </summary>
        public async Task PrewarmPoolFromPageAsync(ScrollableItemsDataPage pageData, int perFrameBudget = PREWARM_PER_FRAME_BUDGET)
        {
            if (pageData == null || pageData.ElementsList == null)
            {
                return;
            }

            // Running FirstInit first puts the inspector-placed buttons into the pool, so they
            // count toward the target.
            FirstInit();

            int itemCount = 0;
            int separatorCount = 0;
            int titledSeparatorCount = 0;
            int tallTitledSeparatorCount = 0;

            var elementsList = pageData.ElementsList;
            int elementsCount = elementsList.Count;
            for (int i = 0; i < elementsCount; i++)
            {
                var element = elementsList[i];
                if (element is IItemDataElement)
                {
                    itemCount++;
                    continue;
                }

                if (element is SeparatorDataElement separator)
                {
                    if (string.IsNullOrEmpty(separator.LocalizedKey))
                    {
                        separatorCount++;
                    }
                    else if (separator.IsTall)
                    {
                        tallTitledSeparatorCount++;
                    }
                    else
                    {
                        titledSeparatorCount++;
                    }
                }
            }

            int budget = Mathf.Max(1, perFrameBudget);

            // The loading indicator stays visible across all four sequential prewarm steps.
            SetLoadingEnabled(true);

            await PrewarmItemButtonPoolAsync(itemCount, budget);
            await PrewarmSeparatorPoolAsync(separatorCount, budget);
            await PrewarmTitledSeparatorPoolAsync(false, titledSeparatorCount, budget);
            await PrewarmTitledSeparatorPoolAsync(true, tallTitledSeparatorCount, budget);

            SetLoadingEnabled(false);
        }

        private async Task PrewarmItemButtonPoolAsync(int targetCount, int perFrameBudget)
        {
            if (_defaultItemButtonPrefab == null)
            {
                return;
            }

            _itemButtonPool ??= new Queue<ItemButton>();

            int frameCounter = 0;
            // The loop stops early if the container is destroyed between yields. Instances are
            // created under the container and left inactive until a page uses them.
            while (_itemsContainer != null && (_itemButtonPool.Count + _activeItemButtons.Count) < targetCount)
            {
                var instance = Instantiate(_defaultItemButtonPrefab, _itemsContainer);
                instance.gameObject.SetActive(false);
                _itemButtonPool.Enqueue(instance);

                if (++frameCounter >= perFrameBudget)
                {
                    frameCounter = 0;
                    await Task.Yield();
                }
            }
        }

        private async Task PrewarmSeparatorPoolAsync(int targetCount, int perFrameBudget)
        {
            if (_separatorPrefab == null)
            {
                return;
            }

            _sepearatorPool ??= new Queue<GameObject>();

            int frameCounter = 0;
            while (_itemsContainer != null && (_sepearatorPool.Count + _activeSeparators.Count) < targetCount)
            {
                var instance = Instantiate(_separatorPrefab, _itemsContainer);
                instance.SetActive(false);
                _sepearatorPool.Enqueue(instance);

                if (++frameCounter >= perFrameBudget)
                {
                    frameCounter = 0;
                    await Task.Yield();
                }
            }
        }

        private async Task PrewarmTitledSeparatorPoolAsync(bool isTall, int targetCount, int perFrameBudget)
        {
            TitledSeparator prefab = isTall ? _tallTitledSeparatorPrefab : _titledSeparatorPrefab;
            if (prefab == null)
            {
                return;
            }

            // The active count is read once because the loop only adds to the pool; the active
            // list does not change here.
            Queue<TitledSeparator> pool;
            int activeCount;
            if (isTall)
            {
                _tallTitledSeparatorPool ??= new Queue<TitledSeparator>();
                pool = _tallTitledSeparatorPool;
                activeCount = _activeTallTitledSeparators.Count;
            }
            else
            {
                _defaultTiltedSeparatorPool ??= new Queue<TitledSeparator>();
                pool = _defaultTiltedSeparatorPool;
                activeCount = _activeTitledSeparators.Count;
            }

            int frameCounter = 0;
            while (_itemsContainer != null && (pool.Count + activeCount) < targetCount)
            {
                var instance = Instantiate(prefab, _itemsContainer);
                instance.gameObject.SetActive(false);
                pool.Enqueue(instance);

                if (++frameCounter >= perFrameBudget)
                {
                    frameCounter = 0;
                    await Task.Yield();
                }
            }
        }

        /// <summary>
        /// Reuses a pooled button when one exists, otherwise creates one under the container. In
        /// both cases it subscribes the press relay, which PoolItems removes again.
        /// </summary>
        private ItemButton GetOrCreateItemButton()
        {
            _itemButtonPool ??= new Queue<ItemButton>();

            ItemButton result;
            if (_itemButtonPool.Count > 0)
            {
                result = _itemButtonPool.Dequeue();
            }
            else
            {
                result = Instantiate(_defaultItemButtonPrefab, _itemsContainer);
            }

            result.ButtonPressed += OnButtonPressed;

            return result;
        }

        private GameObject GetOrCreateSeparator()
        {
            _sepearatorPool ??= new Queue<GameObject>();

            if (_sepearatorPool.Count > 0)
            {
                return _sepearatorPool.Dequeue();
            }

            // A new separator comes straight from the prefab. InitializeElementAndGetButton
            // activates it when its element is processed.
            return Instantiate(_separatorPrefab, _itemsContainer);
        }

        /// <summary>
        /// Tall and default titled separators use separate pools, so a tall instance is never
        /// handed out for a default separator.
        /// </summary>
        private TitledSeparator GetOrCreateTitledSeparator(bool isTall)
        {
            if (isTall)
            {
                _tallTitledSeparatorPool ??= new Queue<TitledSeparator>();

                if (_tallTitledSeparatorPool.Count > 0)
                {
                    return _tallTitledSeparatorPool.Dequeue();
                }

                return Instantiate(_tallTitledSeparatorPrefab, _itemsContainer);
            }

            _defaultTiltedSeparatorPool ??= new Queue<TitledSeparator>();

            if (_defaultTiltedSeparatorPool.Count > 0)
            {
                return _defaultTiltedSeparatorPool.Dequeue();
            }
            return Instantiate(_titledSeparatorPrefab, _itemsContainer);
        }
    }
}
