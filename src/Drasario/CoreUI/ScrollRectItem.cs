/*
 * Component for a selectable item inside a ScrollRect that keeps a visibility flag up to date and
 * brings itself into view when selected. It finds the parent ScrollRect in Awake, or retries each
 * Update until one appears, and subscribes to its value-changed event. After each scroll it
 * rechecks whether the item partly overlaps the viewport and calls OnVisibilityChanged only when
 * that flag flips. On selection it passes the event up to its parents, then scrolls the item fully
 * into view through a ScrollRectTranslator on the ScrollRect if there is one, or else through
 * ScrollRectList snapping by item index. Init, fed by InitializationParameters, sets the name,
 * prefab and index.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Drasario.Common;

namespace Drasario.CoreUI
{
    using UI = UnityEngine.UI;

    /// <summary>
    /// This component, placed on an item of a ScrollRect, tracks whether the item is visible in the ScrollRect viewport.
    /// </summary>
    [RequireComponent(typeof(UI.Selectable))]
    public class ScrollRectItem : MonoBehaviour, ISelectHandler
    {
        /// <summary>
        /// This field must be filled with its own rect transform in order to stream items.
        /// </summary>
        [Tooltip("This field must be filled with its own rect transform in order to stream items.")]
        [SerializeField]
        private RectTransform _scrollRectItemTransform;

        /// <summary>
        /// Set only by Init, and only from a non-null prefab.
        /// </summary>
        private ScrollRectItem _itemPrefab;
        private UI.ScrollRect _scrollRect;
        /// <summary>
        /// Looked up on the same object as the found ScrollRect; when present, OnSelect scrolls
        /// through it.
        /// </summary>
        private ScrollRectTranslator _scrollRectTranslator;

        private bool _isVisible;
        /// <summary>
        /// Becomes true after the first visibility check in Update. OnSelect uses it to choose
        /// between an animated and an immediate jump.
        /// </summary>
        private bool _visibilityInitialized;

        /// <summary>
        /// Index handed to ScrollRectList when scrolling to this item.
        /// </summary>
        private int _itemIndex;

        private UI.Selectable _selectable;

        public bool IsVisible { get => _isVisible; }
        public ScrollRectItem ItemPrefab { get => _itemPrefab;}
        public RectTransform RectTransform { get => _scrollRectItemTransform; }
        public int ItemIndex { get => _itemIndex; }
        public UI.Selectable Selectable {
            get
            {
                if (_selectable == null)
                {
                    // Looked up lazily and then cached; RequireComponent keeps a Selectable on
                    // this object.
                    _selectable = GetComponent<UI.Selectable>();
                }
                return _selectable;
            } 
        }

        /// <summary>
        /// Method called when the _scrollRect value is changed.
        /// Mainly used to update the visibility of the item.
        /// </summary>
        /// <param name="value"> ScrollRect value</param>
        void OnScrollRectValueChanged(Vector2 value)
        {
            CheckVisibility();
        }

        /// <summary>
        /// Initializes the item with the given parameters.
        /// </summary>
        public virtual void Init(InitializationParameters parameters)
        {
            // An empty name leaves the GameObject's name alone, and a null prefab keeps the
            // earlier prefab; the index is always overwritten.
            if (!string.IsNullOrEmpty(parameters.Name))
            {
                name = parameters.Name;
            }
            if (parameters.ItemPrefab != null)
            {
                _itemPrefab = parameters.ItemPrefab;
            }
            _itemIndex = parameters.ItemIndex;
        }

        public class InitializationParameters : IDeletable
        {
            private string _name = "";
            private ScrollRectItem _itemPrefab;
            private int _itemIndex;

            public System.Action<ScrollRectItem> ItemClickedEvent;

            public string Name { get => _name; set => _name = value; }
            public ScrollRectItem ItemPrefab { get => _itemPrefab; set => _itemPrefab = value; }
            public int ItemIndex { get => _itemIndex;}


            /// <summary>
            /// itemClickedEvent is stored in ItemClickedEvent.
            /// </summary>
            public InitializationParameters(int itemIndex = 0, string name = "", ScrollRectItem itemPrefab = null, System.Action<ScrollRectItem> itemClickedEvent = null)
            {
                _name = name;
                _itemPrefab = itemPrefab;
                _itemIndex = itemIndex;
                ItemClickedEvent = itemClickedEvent;
            }

            /// <summary>
            /// Clears only the prefab reference; the name, index and click callback are kept.
            /// </summary>
            public virtual void Delete()
            {
                _itemPrefab = null;
            }
        }

        protected void Awake()
        {
            // Also runs on inactive-at-start items once they wake, so the ScrollRect link exists
            // before the first Update.
            InitScrollRectInfos();
            SetSelfTransform();
        }

        [System.Obsolete]
        private void SetSelfTransform()
        {
            // Overwrites the serialized field with this object's own RectTransform.
            _scrollRectItemTransform = transform as RectTransform;
        }

        protected virtual void OnDestroy()
        {
            if (_scrollRect != null)
            {
                // Unsubscribes so the ScrollRect no longer calls into this destroyed item.
                _scrollRect.onValueChanged?.RemoveListener(OnScrollRectValueChanged);
                _scrollRect = null;
            }
            _scrollRectItemTransform = null;
            _scrollRectTranslator = null;
            _selectable = null;
        }

        /// <summary>
        /// Finds the parent ScrollRect if needed and computes the initial visibility once it is found.
        /// </summary>
        protected virtual void Update()
        {
            // Only in play mode; while no ScrollRect is found, the lookup is retried every frame,
            // covering items parented under one after Awake.
            if (!Application.isPlaying) { return; }
            if (_scrollRect == null)
            {
                InitScrollRectInfos();
            }
            if (_scrollRect != null && !_visibilityInitialized)
            {
                CheckVisibility();
                _visibilityInitialized = true;
            }
        }

        public delegate UI.Selectable FindSelectableEvent(ScrollRectItem scrollRectItem, Vector3 direction);

        /// <summary>
        /// Method that moves the ScrollRect content so the current object is entirely inside the viewport
        /// </summary>
        /// <param name="eventData"></param>
        public void OnSelect(BaseEventData eventData)
        {
            // Starts at the parent so this handler isn't invoked again, and lets the first
            // ISelectHandler above the item react too.
            ExecuteEvents.ExecuteHierarchy<ISelectHandler>(transform.parent.gameObject, eventData, ExecuteEvents.selectHandler);

            if (_scrollRect != null)
            {
                RectTransform target = GetVisibilityRectTransform();

                // Scrolling happens only when the item is not entirely inside the viewport.
                if (target != null && !ScrollRectExtension.IsItemVisible(_scrollRect, target, true))
                {
                    // Horizontal whenever horizontal scrolling is enabled, the same rule as
                    // GetPrincipalScrollAxis.
                    RectTransform.Axis contentAxis = _scrollRect.horizontal ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical;
                    if (_scrollRectTranslator != null)
                    {
                        Vector2 delta = _scrollRect.GetItemDeltaFromViewport(target, contentAxis);
                        // Negated for the same reason MoveContentToShowItem subtracts the delta.
                        _scrollRectTranslator.TranslateBy(-delta, false);
                    }
                    else if (_scrollRect is ScrollRectList scrollRectList && scrollRectList.Snap)
                    {
                        // Any running translation is stopped first. A selection before the first
                        // visibility check jumps straight to the item instead of animating.
                        scrollRectList.StopTranslationCoroutine();
                        if (_visibilityInitialized)
                        {
                            scrollRectList.GoToItemAnimated(_itemIndex);
                        }
                        else
                        {
                            scrollRectList.GoToItem(_itemIndex, false, null);
                        }
                    }
                }
            }
        }

        protected virtual void OnVisibilityChanged(bool isVisible)
        {
        }
          
        private void InitScrollRectInfos() 
        {
            _scrollRect = GetComponentInParent<UI.ScrollRect>();
            if (_scrollRect != null) 
            {
                // Removing before adding keeps a repeated call from subscribing twice.
                _scrollRect.onValueChanged.RemoveListener(OnScrollRectValueChanged);
                _scrollRect.onValueChanged.AddListener(OnScrollRectValueChanged);
                _scrollRectTranslator = _scrollRect.GetComponent<ScrollRectTranslator>();
            }
        }

        /// <summary>
        /// Virtual, so subclasses can test a different rect for visibility; by default it's the
        /// item's own transform.
        /// </summary>
        public virtual RectTransform GetVisibilityRectTransform()
        {
            return _scrollRectItemTransform;
        }

        /// <summary>
        /// One four-element array handed to every visibility check from this item.
        /// </summary>
        private Vector3[] _corners = new Vector3[4];
        public bool IsItemVisible(in bool entirelyVisible)
        {
            RectTransform target = GetVisibilityRectTransform();
            if (target == null)
                return false;
            return _scrollRect.IsItemVisible(target, entirelyVisible, _corners);
        }

        /// <summary>
        /// Uses partial overlap. _isVisible starts false, so a first check that finds the item
        /// hidden raises no callback.
        /// </summary>
        private void CheckVisibility()
        {
            RectTransform target = GetVisibilityRectTransform();
            if (_scrollRect != null && target != null)
            {
                bool isVisible = _scrollRect.IsItemVisible(target, false, _corners);
                if (isVisible != _isVisible)
                {
                    _isVisible = isVisible;
                    OnVisibilityChanged(_isVisible);
                }
            }
        }
    }
}
