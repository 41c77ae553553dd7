/*
 * A scroll list that can either instantiate every item or stream them. It keeps initialization
 * parameters for every logical item in _virtualContentList and the items that actually exist in
 * _contentList. Without streaming, each added item is instantiated at once and attached through
 * ScrollRectExtension.AddContent. With streaming, adding only recomputes the content size from
 * prefab sizes; UpdateStreamState then creates, recycles or destroys items so that only an index
 * window around the viewport exists, and it runs again on every scroll value change. GoToItem
 * turns an index into a normalized scroll position and either sets it or animates it with a
 * coroutine. Drags across the list's axis are passed to the parent, and swipes from
 * TouchDeviceInputManager step between items when snapping is on.
 */
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Drasario.Common;
using Drasario.Core.Inputs;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Implements IPointerDownHandler so that a press can interrupt a running snap animation.
    /// </summary>
    public class ScrollRectList : DrasarioScrollRect, IPointerDownHandler
    {
        #region Fields
        /// <summary>
        /// Read by OnSwipe and OnPointerDown. When false, swipes are ignored and a press leaves a
        /// running translation untouched.
        /// </summary>
        [Tooltip("Whether the scrollList should snap to items. Uses the TranslationParameters as input for snap movement.")]
        [SerializeField]
        bool _snap;
      
        /// <summary>
        /// Supplies the duration (from the distance), the curve and the delay for animated moves.
        /// When null, GoToItem jumps straight to the target even if animation was requested.
        /// </summary>
        [Tooltip("The translation parameters used for snap and moving to an item type of movement.")]
        [SerializeField]
        TranslationParameters _translationParameters;

        /// <summary>
        /// When set, AddContent with parameters never instantiates directly; items exist only for
        /// indexes inside the window that GetMinAndMaxItemIndexes computes.
        /// </summary>
        [Tooltip("Whether the list is streaming items. Note that if you use streaming, you have to feed the ScrollRectList in code with all needed InitializationParameters. See StreamableScrollRectExample for reference.")]
        [SerializeField]
        bool _streamItems;

        /// <summary>
        /// Applied to the first visible index and again after the visible count. For example, first
        /// visible 10, three visible and margin 2 give a window of 8..15.
        /// </summary>
        [Tooltip("Number of items created on each side of the viewport.")]
        [SerializeField]
        int _streamItemMargin = 2;

        /// <summary>
        /// Also stands in for size lookups in UpdateContentSize, GetIndexFromAnchoredPosition,
        /// GetItemsCountInDistance and GetPositionFromindex when an entry has no prefab. If both
        /// are null, that entry adds no size.
        /// </summary>
        [Tooltip("When streaming, if the initialisationParameters of the cell to be streamed doesn't contain a prefab, this one will be used.")]
        [SerializeField]
        ScrollRectItem _defaultItemPrefab;

        //Default content is the list of items that are already instantiated in the content of the scroll list and that won't be cleared at reset.
        List<ScrollRectItem> _defaultContent = new List<Drasario.CoreUI.ScrollRectItem>();

        // List contenant les parametres d'initialisation de tous les items. Même ceux qui ne sont pas encore créés.
        List<ScrollRectItem.InitializationParameters> _virtualContentList = new List<ScrollRectItem.InitializationParameters>();

        // List contenant tous les items qui sont crées. Si la liste est streamée, en cours d'affichage en fait,
        // il peut y avoir moins d'items que la liste contenant les paramètres ou la liste du contenu
        List<ScrollRectItem> _contentList = new List<ScrollRectItem>();

        //Index of the first visible item upon list creation. It is used to know from where do destroy or create items in a streamed list .
        int _currentStreamMinIndex;

        //Index of the last visible item upon list creation. It is used to know from where do destroy or create items in a streamed list .
        int _currentStreamMaxIndex = -1;

        /// <summary>
        /// Overwritten by every single-item AddContent call, with null when no parent is given. It
        /// is resized in ResetContent and RemoveLastItem and passed on by PlaceItem.
        /// </summary>
        RectTransform _parentTransform;

        /// <summary>
        /// Non-null only while a translation started by StartTranslationCoroutine runs;
        /// StopTranslationCoroutine stops it and clears the handle.
        /// </summary>
        private Coroutine _translateCoroutine;

        /// <summary>
        /// Set once in OnBeginDrag from the first drag delta, kept for every OnDrag, and cleared at
        /// the end of OnEndDrag.
        /// </summary>
        bool _routeToParent;

        #endregion

        #region Properties

        public bool Snap { get { return _snap; } set { _snap = value; } }
        /// <summary>
        /// Holds only instantiated items. While streaming, element 0 is the item for
        /// _currentStreamMinIndex, so a position here is not the logical item index.
        /// </summary>
        public IReadOnlyList<ScrollRectItem> ContentList { get { return _contentList; } }
        public RectTransform ParentTransform { get { return _parentTransform; } }

        #endregion


        #region Events
        /// <summary>
        /// Raised by GoToItem with the clamped index, before any scrolling happens.
        /// </summary>
        Action<int> _itemFocusingEvent;
        public event Action<int> ItemFocusing
        {
            // Removing first means a delegate subscribed twice is still invoked only once.
            add
            {
                _itemFocusingEvent -= value;
                _itemFocusingEvent += value;
            }

            remove
            {
                _itemFocusingEvent -= value;
            }
        }

        /// <summary>
        /// Raised by PlaceItem after an item has been positioned. It is subscribed with the same
        /// remove-then-add guard against duplicates.
        /// </summary>
        Action<ScrollRectItem> _itemMoved;
        public event Action<ScrollRectItem> ItemMoved { add { _itemMoved -= value; _itemMoved += value; } remove { _itemMoved -= value; } }
        #endregion

        #region Public methods
        /// <summary>
        /// Each call goes through the single-item overload with no parent, so _parentTransform ends
        /// up null.
        /// </summary>
        public void AddContent(List<ScrollRectItem> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                AddContent(items[i]);
            }
        }

        /// <summary>
        /// Attaches an already created item along the scroll axis, records it in _contentList and
        /// appends a parameters entry built from it with index 0 and an empty string.
        /// </summary>
        public void AddContent(ScrollRectItem item, RectTransform parentTransform = null)
        {
            _parentTransform = parentTransform;

            // A list with horizontal set is laid out horizontally even if vertical is also set.
            if (horizontal)
                ScrollRectExtension.AddContent(this, item.RectTransform, RectTransform.Axis.Horizontal, parentTransform);
            else
                ScrollRectExtension.AddContent(this, item.RectTransform, RectTransform.Axis.Vertical, parentTransform);

            _contentList.Add(item);

            ScrollRectItem.InitializationParameters parameters = new ScrollRectItem.InitializationParameters(0, "", item);
            _virtualContentList.Add(parameters);
        }

        public void AddContent(List<ScrollRectItem.InitializationParameters> itemParameters, RectTransform parentTransform = null)
        {
            for (int i = 0; i < itemParameters.Count; i++)
            {
                AddContent(itemParameters[i], parentTransform);
            }
        }

        /// <summary>
        /// A null entry is replaced by default parameters (index 0, empty string) before it is
        /// stored.
        /// </summary>
        public void AddContent(ScrollRectItem.InitializationParameters itemParameters, RectTransform parentTransform = null)
        {
            if (itemParameters == null)
            {
                itemParameters = new ScrollRectItem.InitializationParameters(0, "");
            }

            _virtualContentList.Add(itemParameters);

            if (_streamItems)
            {
                // The content must be resized first, because UpdateStreamState finds the window
                // from the viewport's corners in content space.
                UpdateContentSize();
                UpdateStreamState();
            }
            else
            {
                // CreateItem uses the default prefab when the parameters carry none.
                ScrollRectItem item = CreateItem(itemParameters);
                AddContent(item, parentTransform);
            }
        }

        /// <summary>
        /// Empties the list so it can be refilled. Items found in the content at Start are
        /// destroyed like the rest.
        /// </summary>
        public void ResetContent()
        {
            // Stopped first so that no coroutine keeps writing a normalized position while the
            // content shrinks to zero.
            StopTranslationCoroutine();

            //Clear init params list. Will prevent items from being recreated when streaming items.
            if (_virtualContentList != null)
            {
                for (int i = 0; i < _virtualContentList.Count; i++)
                {
                    if (_virtualContentList[i] != null)
                    {
                        // Delete is called on every non-null entry before the list is cleared, so
                        // that streaming cannot recreate items from them.
                        _virtualContentList[i].Delete();
                    }
                }

                _virtualContentList.Clear();
            }

            //Destroy all created items.
            if (_contentList != null)
            {
                for (int i = 0; i < _contentList.Count; i++)
                {
                    if (_contentList[i] != null)
                    {
                        // Destroy is deferred to the end of the frame and may not be used in edit
                        // mode, which is why DestroyImmediate is used there.
                        if (Application.isPlaying)
                        {
                            Destroy(_contentList[i].gameObject);
                        }
                        else
                        {
                            DestroyImmediate(_contentList[i].gameObject);                            
                        }
                    }
                }

                _contentList.Clear();
            }
            // The size along the scroll axis goes back to zero; later adds grow it again.
            if(content != null)
            {
                if (horizontal)
                {
                    content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
                }
                else
                {
                    content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0f);
                }
            }

            // A window of 0..-1 means no items exist. A new window 0..5 then gives
            // indexDiffFirstItem = 0 and indexDiffLastItem = 5 - max(-1, -1) = 6, so items 0..5
            // are created.
            _currentStreamMinIndex = 0;
            _currentStreamMaxIndex = -1;

            // The parent is zeroed too, because RemoveLastItem and the adds size it together with
            // the content.
            if(_parentTransform != null)
            {
                if (horizontal)
                {
                    _parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 0f);
                }
                else
                {
                    _parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 0f);
                }
            }
        }

        public void GoToItemAnimated(int itemId)
        {
            GoToItemAnimated(itemId, null);
        }

        public void GoToItemAnimated(int itemId, Action finishCallBack = null)
        {
            GoToItem(itemId, true, finishCallBack);
        }

        /// <summary>
        /// The index is clamped to the parameter list. With 7 entries, 10 becomes 6 and -3 becomes
        /// 0.
        /// </summary>
        public void GoToItem(int itemId, bool animated, Action finishCallback = null)
        {
            if (itemId >= _virtualContentList.Count)
                itemId = _virtualContentList.Count - 1;
            else if (itemId < 0)
                itemId = 0;

            if (_itemFocusingEvent != null)
                _itemFocusingEvent(itemId);

            RectTransform.Axis axis = this.GetPrincipalScrollAxis();
            
            float itemNormalizedPosition;
            // While streaming the target item may not exist yet, so its offset is summed from
            // prefab sizes; otherwise the live item's rect is centered in the viewport.
            if (_streamItems)
            {
                Vector2 itemPosition = GetPositionFromindex(itemId);
                itemNormalizedPosition = this.ComputeNormalizedPosition(itemPosition, axis);
            }
            else
            {
                itemNormalizedPosition = this.ComputeNormalizedPositionForCenteredItem(_contentList[itemId].RectTransform, axis);
            }

            if (animated && _translationParameters != null)
            {
                // StartTranslationCoroutine stops the previous coroutine as well, so only one
                // translation ever runs.
                StopTranslationCoroutine();
                StartTranslationCoroutine(this, axis, itemNormalizedPosition, finishCallback);
            }
            else
            {
                if (axis == RectTransform.Axis.Horizontal)
                {
                    horizontalNormalizedPosition = itemNormalizedPosition;
                }
                else
                {
                    verticalNormalizedPosition = itemNormalizedPosition;
                }

                // Refreshes the stream window right after the jump, without waiting for the scroll
                // value listener.
                if (_streamItems)
                {
                    UpdateStreamState();
                }
            }
        }

        /// <summary>
        /// Shrinks the content by the removed item's size before destroying it. _virtualContentList
        /// only loses its last entry when the list is not streaming.
        /// </summary>
        public void RemoveLastItem()
        {
            // While streaming this removes the last instantiated item, which is the end of the
            // current window rather than the last logical item, and the parameter list is left as
            // it is.
            if (_contentList.Count > 0)
            {
                int lastIndex = _contentList.Count - 1;
                RectTransform itemRect = _contentList[lastIndex].RectTransform;
                _contentList.RemoveAt(lastIndex);

                if (!_streamItems && _virtualContentList.Count > 0)
                    _virtualContentList.RemoveAt(_virtualContentList.Count - 1);

                // The removed item's size is read before it is destroyed, so the content and
                // parent shrink by exactly that amount.
                if (itemRect != null)
                {
                    if (horizontal)
                    {
                        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, content.rect.width - itemRect.rect.width);
                    }
                    else
                    {
                        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, content.rect.height - itemRect.rect.height);
                    }

                    if (_parentTransform != null)
                    {
                        // The parent shrinks by the removed item's size once.
                        if (horizontal)
                            _parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _parentTransform.rect.width - itemRect.rect.width);
                        else
                            _parentTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, _parentTransform.rect.height - itemRect.rect.height);
                    }

                    if (Application.isPlaying)
                    {
                        Destroy(itemRect.gameObject);
                    }
                    else
                    {
                        DestroyImmediate(itemRect.gameObject);
                    }
                }
            }
            else
            {
                // An empty list only logs a warning; nothing else changes.
                Drasario.Common.Logger.LogWarning(GetType().ToString(), "Content List is empty !");
            }
        }

        /// <summary>
        /// Will lookup all items for their visibility, then return the first RectTransform visible
        /// </summary>
        /// <returns></returns>
        public RectTransform GetFirstVisibleItem()
        {
            // Scans instantiated items in list order and returns the first one that IsItemVisible
            // accepts, or null when none is visible or the list is empty.
            for (int i = 0; i < _contentList.Count; i++)
            {
                ScrollRectItem item = _contentList[i];
                bool perfectFit = false;
                if (item.IsItemVisible(in perfectFit))
                    return _contentList[i].RectTransform;
            }

            return null;
        }

        #endregion


        #region Private and protected methods

        /// <summary>
        /// Adopts the items already placed under the content as default content, so they exist
        /// before any code adds items.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // cell initialization
            for (int i = 0; i < content.transform.childCount; i++)
            {
                RectTransform child = content.transform.GetChild(i) as RectTransform;
                if (child != null)
                {
                    var item = child.GetComponent<ScrollRectItem>();
                    if (item != null)
                    {
                        _defaultContent.Add(item);

                        // The Contains check keeps an item that was added through AddContent
                        // before Start from being registered a second time.
                        if (!_contentList.Contains(item))
                        {
                            _contentList.Add(item);

                            // The item index is the child's sibling index, which counts children
                            // without a ScrollRectItem as well.
                            ScrollRectItem.InitializationParameters parameters = new ScrollRectItem.InitializationParameters(i, "");
                            _virtualContentList.Add(parameters);
                            item.Init(parameters);
                        }                        
                    }
                }
            }

            // Forces an immediate layout rebuild so that item rects have their sizes before the
            // first scroll or streaming calculation.
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // The listener is added on enable and removed on disable, so streaming updates happen
            // only while the component is enabled.
            onValueChanged.AddListener(OnScrollValueChanged);

            // The swipe subscription depends on an input manager being present when the list is
            // enabled.
            if (TouchDeviceInputManager.Instance != null)
            {
                TouchDeviceInputManager.Instance.SwipedEvent += OnSwipe;
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            onValueChanged.RemoveListener(OnScrollValueChanged);

            if (TouchDeviceInputManager.HasInstance)
            {
                TouchDeviceInputManager.Instance.SwipedEvent -= OnSwipe;
            }
        }

        protected override void OnDestroy()
        {
            // Destroys all items and clears subscribers before the base class tears down.
            ResetContent();
            _parentTransform = null;
            _itemFocusingEvent = null;
            _itemMoved = null;

            base.OnDestroy();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // When snapping, a press stops the running animation so that the user's drag is not
            // fought by the coroutine.
            if (Snap)
            {
                StopTranslationCoroutine();
            }
        }

        /// <summary>
        /// For a vertical-only list, a first delta of (5, 2) is mostly horizontal, so the whole
        /// gesture goes to the parent. A delta of (1, 6) stays with this list.
        /// </summary>
        public override void OnBeginDrag(PointerEventData eventData)
        {
            // Logic for determining if the drag event is supposed to move this item, or the parent.
            // If this item is vertical, and the start of the drag is horizontal, route the Begin Drag event to the parent, so it can use it to move itself.
            // If this item is horizontal, and the start of the drag is vertical, also route to parent, same as above.
            // Else, this item is the target of the drag, so use it as normal
            if ((!horizontal && Math.Abs(eventData.delta.x) > Math.Abs(eventData.delta.y))
                || (!vertical && Math.Abs(eventData.delta.x) < Math.Abs(eventData.delta.y)))
            {
                _routeToParent = true;
            }
            else
            {
                _routeToParent = false;
            }

            if (_routeToParent)
            {
                // ExecuteHierarchy starts at the parent and walks up to the first object that
                // handles the event.
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.beginDragHandler);
            }
            else
            {
                base.OnBeginDrag(eventData);
            }
        }

        public override void OnDrag(PointerEventData eventData)
        {
            if (_routeToParent)
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.dragHandler);
            }
            else
            {
                base.OnDrag(eventData);
            }
        }

        public override void OnEndDrag(PointerEventData eventData)
        {
            if (_routeToParent)
            {
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.endDragHandler);
            }
            else
            {
                base.OnEndDrag(eventData);
            }

            // Reset after every drag so that the next gesture decides again.
            _routeToParent = false;
        }

        void OnSwipe(Vector2 swipeStartPosition, Vector2 swipeMovement, float swipeDuration, bool swipeOccured)
        {
            // The swipe counts only if it started inside the viewport and moved mostly along an
            // enabled scroll axis.
            bool isSwipeAboveViewport = viewport.ToWorldSpace().Contains(viewport.InverseTransformDirection(swipeStartPosition));
            bool isSwipeAlignedWithAxis = IsAlignedWithAxis(swipeMovement);

            if (_snap && isSwipeAboveViewport && isSwipeAlignedWithAxis)
            {
                // A swipe that did not register as one snaps back to the item nearest the viewport
                // center.
                if (swipeOccured)
                {
                    int itemMovementFactor = 1; //Down or Right

                    // A swipe of (120, 10) is mostly along x with x > 0, so the factor is -1 and
                    // the target is the current index minus one; (-120, 10) keeps +1.
                    if (Math.Abs(swipeMovement.y) > Math.Abs(swipeMovement.x)
                        && swipeMovement.y < 0) // Up
                    {
                        itemMovementFactor = -1;
                    }
                    else if (Math.Abs(swipeMovement.x) > Math.Abs(swipeMovement.y)
                        && swipeMovement.x > 0)
                    {
                        itemMovementFactor = -1;
                        //Left
                    }

                    //Go to two cells further if the swipe was big enough.
                    if (horizontal && swipeMovement.y > viewport.rect.height ||
                        vertical && swipeMovement.x > viewport.rect.width)
                    {
                       itemMovementFactor *= 2;
                    }

                    // GetCurrentIndexPosition returns -1 when no items exist; GoToItem then clamps
                    // the target to 0.
                    GoToItemAnimated(GetCurrentIndexPosition() + itemMovementFactor);
                }
                else
                {
                    GoToItemAnimated(GetCurrentIndexPosition());
                }
            }
        }

        /// <summary>
        /// Movement (3, 4) counts as aligned for a vertical list and not for a horizontal one. A
        /// perfect diagonal matches neither.
        /// </summary>
        bool IsAlignedWithAxis(Vector2 movement)
        {
            return (horizontal && Mathf.Abs(movement.x) > Mathf.Abs(movement.y)) || (vertical && Mathf.Abs(movement.y) > Mathf.Abs(movement.x));
        }

        /// <summary>
        /// Sums each entry's prefab sizeDelta along the scroll axis. Entries without a prefab use
        /// the default prefab, and entries with neither add nothing. For example, heights 100,
        /// default 80 and 100 give 280.
        /// </summary>
        void UpdateContentSize()
        {
            RectTransform.Axis axis = this.GetPrincipalScrollAxis();
            // Axis.Horizontal is 0 and Axis.Vertical is 1, which match the x and y component
            // indexes of Vector2.
            int axisInt = (int)axis;
            float contentSize = 0;
            float count = _virtualContentList.Count;
            for (int i = 0; i < count; i++)
            {
                ScrollRectItem.InitializationParameters parameters = _virtualContentList[i];
                if (parameters != null && parameters.ItemPrefab != null)
                {
                    contentSize += parameters.ItemPrefab.RectTransform.sizeDelta[axisInt];
                }
                else if (_defaultItemPrefab != null)
                {
                    contentSize += _defaultItemPrefab.RectTransform.sizeDelta[axisInt];
                }
            }

            content.SetSizeWithCurrentAnchors(axis, contentSize);
        }

        /// <summary>
        /// Returns null for null parameters or when no prefab can be found. The new item has no
        /// parent; callers attach and place it.
        /// </summary>
        ScrollRectItem CreateItem(ScrollRectItem.InitializationParameters parameters)
        {
            ScrollRectItem item = null;

	        if (parameters != null)
	        {
		        if (parameters.ItemPrefab == null)
		        {
			        // Writes the default prefab back into the shared parameters, so later size
			        // lookups and InitItem comparisons see it.
			        parameters.ItemPrefab = _defaultItemPrefab;
		        }

		        if (parameters.ItemPrefab != null)
		        {
			        item = Instantiate(parameters.ItemPrefab);
                    
			        if (item != null)
			        {
				        item.Init(parameters);
			        }
		        }
	        }

            return item;
        }

        /// <summary>
        /// Reuses a recycled item when it comes from the same prefab as the target parameters.
        /// Otherwise it destroys the item and creates a fresh one, so callers must store the
        /// returned reference.
        /// </summary>
        ScrollRectItem InitItem(ScrollRectItem item, ScrollRectItem.InitializationParameters parameters)
        {
            if(parameters == null)
            {
                parameters = new ScrollRectItem.InitializationParameters(0, "");
            }

            if (item != null)
            {
                // Parameters that still lack a prefab differ from any prefab-made item, so
                // CreateItem runs and assigns the default prefab.
                if (item.ItemPrefab != parameters.ItemPrefab)
                {
                    Destroy(item.gameObject);
                    return CreateItem(parameters);
                }
                else
                {
                    item.Init(parameters);
                }
            }

            return item;
        }

        void OnScrollValueChanged(Vector2 value)
        {
            if (_streamItems)
            {
                UpdateStreamState();
            }
        }
        #endregion
        
        #region Translation
        public void StopTranslationCoroutine()
        {
            if(_translateCoroutine != null)
            {
                StopCoroutine(_translateCoroutine);
                _translateCoroutine = null;
            }
        }

        /// <summary>
        /// Static, so it drives whichever ScrollRect is passed in. If the target is already reached
        /// exactly, the callback runs at once and the delay is skipped.
        /// </summary>
        static IEnumerator TranslateScrollCoroutine(ScrollRect scrollRect, RectTransform.Axis axis, float targetPosition, float duration, Action finishCallback = null, AnimationCurve curve = null, float delayDuration = 0f)
        {
            if((axis == RectTransform.Axis.Horizontal && scrollRect.horizontalNormalizedPosition == targetPosition) || (axis == RectTransform.Axis.Vertical && scrollRect.verticalNormalizedPosition == targetPosition ))
            {
                if(finishCallback != null)
                    finishCallback();
                yield break;
            }

            // The delay is counted in frames: each frame adds Time.deltaTime until the delay is
            // met.
            for(float delayTimer = 0; delayTimer < delayDuration; delayTimer += Time.deltaTime)
            {
                yield return null;
            }

            // A non-positive duration sets the target at once, which also avoids dividing by zero.
            if (duration <= 0.0f)
            {
                if (axis == RectTransform.Axis.Horizontal)
                {
                    scrollRect.horizontalNormalizedPosition = targetPosition;
                }
                else
                {
                    scrollRect.verticalNormalizedPosition = targetPosition;
                }
                
                if (finishCallback != null)
                    finishCallback();
                yield break;
            }


            float startPosition;
            if (axis == RectTransform.Axis.Horizontal)
            {
                startPosition = scrollRect.horizontalNormalizedPosition;
            }
            else
            {
                startPosition = scrollRect.verticalNormalizedPosition;
            }

            float timer = 0f;
            float invDuration = 1f / duration;
          
            while (timer < duration)
            {
                float normalizedTime = timer * invDuration;

                // A curve with no keys is ignored. Mathf.Lerp clamps its t to 0..1, so curve
                // values outside that range stop at the endpoints.
                if (curve != null && curve.length > 0)
                {
                    normalizedTime = curve.Evaluate(normalizedTime);
                }

                float newPos = Mathf.Lerp(startPosition, targetPosition, normalizedTime);

                if (axis == RectTransform.Axis.Horizontal)
                {
                    scrollRect.horizontalNormalizedPosition = newPos;
                }
                else
                {
                    scrollRect.verticalNormalizedPosition = newPos;
                }
                // The timer advances after the yield, so the first frame writes the start
                // position. With duration 0.5 and 0.1-second frames, t runs 0, 0.2, 0.4, 0.6 and
                // 0.8.
                yield return null;
                timer += Time.deltaTime;
            }

            // The loop ends before t reaches 1, so the exact target is set here before the
            // callback runs.
            if (axis == RectTransform.Axis.Horizontal)
            {
                scrollRect.horizontalNormalizedPosition = targetPosition;
            }
            else
            {
                scrollRect.verticalNormalizedPosition = targetPosition;
            }


            if (finishCallback != null)
                finishCallback();

            yield return null;
    
        }

        /// <summary>
        /// The distance is in normalized units; moving from 0.2 to 0.7 passes 0.5 to GetDuration.
        /// </summary>
        void StartTranslationCoroutine(ScrollRect scrollRect, RectTransform.Axis axis, float targetPosition, Action finishCallBack)
        {
            StopTranslationCoroutine();

            float translationDistance;

            if (axis == RectTransform.Axis.Horizontal)
            {
                translationDistance = Mathf.Abs(targetPosition - scrollRect.horizontalNormalizedPosition);
            }
            else
            {
                translationDistance = Mathf.Abs(targetPosition - scrollRect.verticalNormalizedPosition);
            }

            _translateCoroutine = StartCoroutine(TranslateScrollCoroutine(scrollRect, axis, targetPosition, _translationParameters.GetDuration(translationDistance), finishCallBack, _translationParameters.Curve, _translationParameters.Delay));
        }
        #endregion

        #region stream
        /// <summary>
        /// Brings _contentList in line with the window from GetMinAndMaxItemIndexes. Items leaving
        /// the window are taken off either end and reused for the indexes that enter it, extra
        /// indexes get new items, and leftovers are destroyed.
        /// </summary>
        void UpdateStreamState()
        {
            int newMinIndex;
            int newMaxIndex;

            GetMinAndMaxItemIndexes(out newMinIndex, out newMaxIndex);

            // Nothing happens while the window is unchanged, so repeated scroll events within one
            // window cost only the index calculation.
            if (newMinIndex != _currentStreamMinIndex || newMaxIndex != _currentStreamMaxIndex)
            {
                // Capping at newMaxIndex + 1 handles a window that jumps completely past the old
                // one. From 0..5 to 20..25 this gives 20 - min(0, 26) = 20, so all six items are
                // removed from the front.
                int indexDiffFirstItem = newMinIndex - Mathf.Min(_currentStreamMinIndex, newMaxIndex + 1);
                // From 0..5 to 20..25 this gives 25 - max(5, 19) = 6, so six items are created at
                // indexes 20..25 and the six removed ones are reused for them.
                int indexDiffLastItem = newMaxIndex - Mathf.Max(_currentStreamMaxIndex, newMinIndex - 1);

                List<ScrollRectItem> itemsToRecycle = new List<ScrollRectItem>();

                if (indexDiffFirstItem > 0)
                {
                    //Current item list is moving towards end of list, current started items should be recycled
                    int countToRemove = Mathf.Min(indexDiffFirstItem, _contentList.Count);
                    // The front of _contentList holds the lowest indexes, so leaving items are
                    // taken from the start.
                    itemsToRecycle.AddRange(_contentList.GetRange(0, countToRemove));
                    _contentList.RemoveRange(0, countToRemove);
                }

                // From 3..8 to 0..5 this gives 5 - max(8, -1) = -3, so the last three items are
                // taken off the end.
                if (indexDiffLastItem < 0)
                {
                    //Current list is moving towards start of list, current ending items should be recycled.
                    int countToRemove = Mathf.Min(Mathf.Abs(indexDiffLastItem), _contentList.Count);
                    itemsToRecycle.AddRange(_contentList.GetRange(_contentList.Count - countToRemove, countToRemove));
                    _contentList.RemoveRange(_contentList.Count - countToRemove, countToRemove);
                }

                // Continuing that example, indexDiffFirstItem = 0 - min(3, 6) = -3, so three items
                // are needed in front.
                if (indexDiffFirstItem < 0 && newMinIndex < newMaxIndex)
                {
                    // New starting items created
                    int index = 0;
                    int itemsToCreateCount = Mathf.Abs(indexDiffFirstItem);
                    //Items to create is the amount of items at the beginning of the child list, that should be created.
                    if (itemsToRecycle.Count > 0)
                    {
                        int maxIndex = Mathf.Min(itemsToRecycle.Count, itemsToCreateCount);
                        for (int i = 0; i < maxIndex; i++)
                        {
                            // Counts down from just below the old first index, giving 2, 1 and 0
                            // in the example. Each item is inserted at position 0, so the list
                            // stays in ascending order.
                            int targetIndex = Mathf.Min(_currentStreamMinIndex, newMaxIndex + 1) - index - 1;
                            itemsToRecycle[i] = InitItem(itemsToRecycle[i], _virtualContentList[targetIndex]);
                            _contentList.Insert(0, itemsToRecycle[i]);

                            PlaceItem(itemsToRecycle[i], targetIndex);

                            index++;
                        }

                        // Only the reused items are dropped; the rest may still serve the end of
                        // the window or be destroyed.
                        itemsToRecycle.RemoveRange(0, index);
                    }

                    if (index < itemsToCreateCount)
                    {
                        // The index variable already counts the reused items, so new items
                        // continue the countdown where reuse stopped.
                        for (int i = 0; i < itemsToCreateCount - index; i++)
                        {
                            int targetIndex = Mathf.Min(_currentStreamMinIndex, newMaxIndex + 1) - index - i - 1;
                            ScrollRectItem item = CreateItem(_virtualContentList[targetIndex]);
                            _contentList.Insert(0, item);

                            PlaceItem(item, targetIndex);
                        }
                    }
                }

                // From 0..5 to 3..8 this gives 8 - max(5, 2) = 3, so targets 6, 7 and 8 are filled
                // by the three items removed from the front.
                if (indexDiffLastItem > 0 && newMinIndex <= newMaxIndex)
                {
                    // New ending items created
                    int addedItemCount = 0;
                    if (itemsToRecycle.Count > 0)
                    {
                        for (int i = 0; i < Mathf.Min(itemsToRecycle.Count, indexDiffLastItem); i++)
                        {
                            int targetIndex = Mathf.Max(_currentStreamMaxIndex, newMinIndex - 1) + addedItemCount + 1;
                            itemsToRecycle[i] = InitItem(itemsToRecycle[i], _virtualContentList[targetIndex]);
                            _contentList.Add(itemsToRecycle[i]);

                            PlaceItem(itemsToRecycle[i], targetIndex);

                            addedItemCount++;
                        }

                        // Removes the items consumed at the end so they are not destroyed below.
                        itemsToRecycle.RemoveRange(0, addedItemCount);
                    }

                    if(addedItemCount < indexDiffLastItem)
                    {
                        for(int i = 0; i < indexDiffLastItem - addedItemCount; i++)
                        {
                            int targetIndex = Mathf.Max(_currentStreamMaxIndex, newMinIndex - 1) + addedItemCount + i + 1;
                            ScrollRectItem item = CreateItem(_virtualContentList[targetIndex]);
                            _contentList.Add(item);

                            PlaceItem(item, targetIndex);
                        }
                    }
                }
                else if(newMinIndex == newMaxIndex && _virtualContentList.Count == 1 && _contentList.Count == 0)
                {
                    ScrollRectItem item = CreateItem(_virtualContentList[0]);
                    _contentList.Add(item);

                    PlaceItem(item, newMinIndex);
                }

                if(itemsToRecycle.Count > 0)
                {
                    // Items that were not reused are destroyed.
                    for(int i = 0; i < itemsToRecycle.Count; ++i)
                    {
                        Destroy(itemsToRecycle[i].gameObject);
                    }

                    itemsToRecycle.Clear();
                }

                // Stored only after all changes, because the target index math above reads the old
                // bounds.
                _currentStreamMinIndex = newMinIndex;
                _currentStreamMaxIndex = newMaxIndex;
            }
        }

        /// <summary>
        /// Returns the minimum and maximum item indexes to be created, including _streamItemMargin items on each side of the viewport,
        /// clamped to the available items.
        /// </summary>
        /// <param name="minIndex">The minimum item index to display.</param>
        /// <param name="maxIndex">The maximum item index to display.</param>
        void GetMinAndMaxItemIndexes(out int minIndex, out int maxIndex)
        {
            // The viewport's corners in content space give how far the content has scrolled.
            // Horizontal offsets are measured from the content's left edge and vertical ones
            // downward from its top edge.
            RectTransform.Axis axis = this.GetPrincipalScrollAxis();
            int axisID = (int)axis;
            Vector3[] cornersInContentSpace = new Vector3[4];
            viewport.GetCornersInLocalSpace(content, cornersInContentSpace);

            Vector3 contentMin, contentMax;
            RectTransformExtensions.GetMinMaxFromVector3s(cornersInContentSpace, out contentMin, out contentMax);

            Vector2 minAnchoredPosition = Vector2.zero;
            Vector2 maxAnchoredPosition = Vector2.zero;

            if (axis == RectTransform.Axis.Horizontal)
            {
                minAnchoredPosition[axisID] = viewport.rect.min[axisID] - contentMin[axisID];
                maxAnchoredPosition[axisID] = viewport.rect.max[axisID] - contentMin[axisID];
            }
            else
            {
                minAnchoredPosition[axisID] = contentMax[axisID] - viewport.rect.max[axisID];
                maxAnchoredPosition[axisID] = contentMax[axisID] - viewport.rect.min[axisID];
            }

            // Example: 20 items of height 100, a viewport of 300 and margin 2, scrolled to the
            // top. The first index is 0, so the minimum becomes -2, is raised to 0, and 2 is kept
            // as itemsExtraAtStart.
            int firstItemIndex = GetIndexFromAnchoredPosition(minAnchoredPosition);
            minIndex = firstItemIndex - _streamItemMargin;

            //Extra items that should later be added at the end.
            int itemsExtraAtStart = 0;
            if (minIndex < 0)
            {
                //Items shown anyway at start, add them for later.
                itemsExtraAtStart = -minIndex;
                minIndex = 0;
            }

            Vector2 viewportSizeInContentSpace = maxAnchoredPosition - minAnchoredPosition;
            // In the example three items fill 300, so the maximum is 0 + 3 + 2 = 5, later raised
            // by the two extra to 7, giving a window of 0..7.
            int itemsVisibleInViewport = GetItemsCountInDistance(firstItemIndex, viewportSizeInContentSpace);
            maxIndex = firstItemIndex + itemsVisibleInViewport + _streamItemMargin;

            int itemsLastAtEndCount = 0;
            if (maxIndex > _virtualContentList.Count - 1)
            {
                //Items shown anyway after all available items, add them for later.
                itemsLastAtEndCount = maxIndex - (_virtualContentList.Count - 1);
                maxIndex = _virtualContentList.Count - 1;
            }

            // A window clipped at one end is extended at the other, so near either end the same
            // number of items exist as in the middle.
            if(itemsExtraAtStart > 0)
            {
                maxIndex += itemsExtraAtStart;
            }

            if(itemsLastAtEndCount > 0)
            {
                minIndex -= itemsLastAtEndCount;
            }

            // The final clamp keeps both bounds inside the parameter list after the shifts.
            minIndex = Mathf.Clamp(minIndex, 0, _virtualContentList.Count - 1);
            maxIndex = Mathf.Clamp(maxIndex, 0, _virtualContentList.Count - 1);
        }

        /// <summary>
        /// Returns the first index whose cumulative end goes past the position. With items of 100,
        /// a position of 250 gives index 2, and exactly 200 also gives 2, because a boundary
        /// belongs to the next item. Past the end it returns the last index.
        /// </summary>
        int GetIndexFromAnchoredPosition(Vector2 position)
        {
            int axisID = (int)this.GetPrincipalScrollAxis();
            Vector2 tempAnchoredPosition = Vector2.zero;
            for (int i = 0; i < _virtualContentList.Count; i++)
            {
                Vector2 itemSizeDelta;

                ScrollRectItem.InitializationParameters parameters = _virtualContentList[i];
                
                if (parameters != null && parameters.ItemPrefab != null)
                {
                    itemSizeDelta = parameters.ItemPrefab.RectTransform.sizeDelta;
                }
                else if (_defaultItemPrefab != null)
                {
                    itemSizeDelta = _defaultItemPrefab.RectTransform.sizeDelta;
                }
                else
                {
                    // Entries with no prefab and no default are skipped and add no size.
                    continue;
                }

                tempAnchoredPosition[axisID] += itemSizeDelta[axisID];
                if (tempAnchoredPosition[axisID] > position[axisID])
                {
                    return i;
                }
            }

            return _virtualContentList.Count - 1;
        }

        /// <summary>
        /// Returns the logical ItemIndex of the created item whose center lies nearest the viewport
        /// center along the scroll axis, in world space. Returns -1 when no items exist.
        /// </summary>
        int GetCurrentIndexPosition()
        {
            int itemCount = _contentList.Count;
            float minDistance = float.MaxValue;
            int minIndex = -1;
            for (int i = 0; i < itemCount;++i)
            {
                Vector2 viewportRectCenter = viewport.rect.center;
                Vector3 viewportRectCenterInWorldSpace = transform.TransformPoint(viewportRectCenter.x, viewportRectCenter.y, 0);

                Vector2 itemRectCenter = _contentList[i].RectTransform.rect.center;
                Vector2 itemRectCenterInWorldSpace = _contentList[i].transform.TransformPoint(itemRectCenter.x, itemRectCenter.y, 0);
                
                float distance = 0;
                if(horizontal)
                {
                    distance = Mathf.Abs(viewportRectCenterInWorldSpace.x - itemRectCenterInWorldSpace.x);
                }
                else
                {
                    distance = Mathf.Abs(viewportRectCenterInWorldSpace.y - itemRectCenterInWorldSpace.y);
                }

                if(distance < minDistance)
                {
                    minDistance = distance;
                    minIndex = _contentList[i].GetComponent<ScrollRectItem>().ItemIndex;
                }
            }

            return minIndex;

        }

        /// <summary>
        /// Counts items from startIndex until their summed size reaches the distance, including the
        /// item that crosses it. Reaching the end of the list returns the count including that
        /// out-of-range step. From index 18 of 20 with sizes 100 and distance 500, it returns 3.
        /// </summary>
        int GetItemsCountInDistance(int startIndex, Vector2 distance)
        {
            int axisId = (int)this.GetPrincipalScrollAxis();
            Vector2 currentDistance = Vector2.zero;
            int itemCount = 0;

            while (currentDistance[axisId] < distance[axisId])
            {
                itemCount++;
                int currentIndex = startIndex + itemCount - 1;

                if (currentIndex < _virtualContentList.Count && currentIndex >= 0)
                {
                    Vector2 itemSizeDelta;

                    ScrollRectItem.InitializationParameters parameters = _virtualContentList[currentIndex];

                    if (parameters != null && parameters.ItemPrefab != null)
                    {
                        itemSizeDelta = parameters.ItemPrefab.RectTransform.sizeDelta;
                    }
                    else if (_defaultItemPrefab != null)
                    {
                        itemSizeDelta = _defaultItemPrefab.RectTransform.sizeDelta;
                    }
                    else
                    {
                        // An entry without any prefab still counts as one item but adds no
                        // distance.
                        continue;
                    }

                    currentDistance[axisId] += itemSizeDelta[axisId];
                }
                else
                {
                    return itemCount;
                }
            }

            return itemCount;
        }

        /// <summary>
        /// Sums the sizes of all items before the index. Horizontal offsets grow along +x and
        /// vertical ones along -y, so with heights 100 and 80, index 2 in a vertical list gives (0,
        /// -180).
        /// </summary>
        Vector2 GetPositionFromindex(int index)
        {
            RectTransform.Axis axis = this.GetPrincipalScrollAxis();
            int axisId = (int)axis;
            Vector2 position = Vector2.zero;
            for (int i = 0; i < index; i++)
            {
                Vector2 itemSizeDelta;

                ScrollRectItem.InitializationParameters parameters = _virtualContentList[i];

                if (parameters != null && parameters.ItemPrefab != null)
                {
                    itemSizeDelta = parameters.ItemPrefab.RectTransform.sizeDelta;
                }
                else if (_defaultItemPrefab != null)
                {
                    itemSizeDelta = _defaultItemPrefab.RectTransform.sizeDelta;
                }
                else
                {
                    continue;
                }

                if (axis == RectTransform.Axis.Horizontal)
                {
                    position[axisId] += itemSizeDelta[axisId];
                }
                else
                {
                    position[axisId] -= itemSizeDelta[axisId];
                }
            }

            return position;
        }

        /// <summary>
        /// Sets only the scroll-axis coordinate from the summed sizes and keeps the item's
        /// cross-axis anchored position. It then attaches the item through
        /// ScrollRectExtension.AddContent and raises ItemMoved.
        /// </summary>
        public void PlaceItem(ScrollRectItem item, int itemIndex)
        {
            RectTransform itemRectTransform = item.RectTransform;
            // Position item
            int axisId = (int)this.GetPrincipalScrollAxis();
            float itemPosition = GetPositionFromindex(itemIndex)[axisId];

            Vector2 newAnchoredPosition = itemRectTransform.anchoredPosition;
            newAnchoredPosition[axisId] = itemPosition;
            ScrollRectExtension.AddContent(this, itemRectTransform, newAnchoredPosition, _parentTransform);

            if (_itemMoved != null)
                _itemMoved(item);
        }

        #endregion
    }
}
