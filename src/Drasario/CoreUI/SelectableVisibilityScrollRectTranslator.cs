/*
 * Keeps a Selectable scrolled into view. When the custom UI input module reports that this
 * Selectable became selected, the assigned ScrollRectTranslator moves its content by the item's
 * negated offset from the viewport. The translator comes from the serialized field in Awake or
 * from InitializeWithScrollRectTranslator. The selection subscription is attached in OnEnable or
 * on initialization, and detached on disable or in Uninitialize.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.CoreUI
{
    public class SelectableVisibilityScrollRectTranslator : MonoBehaviour
    {
        [SerializeField]
        private ScrollRectTranslator _scrollRectTranslator = null;
        [SerializeField]
        private Selectable _selectable = null;
        private InputSystemCustomUIInputModule _inputModule = null;
        private RectTransform _rectTransform = null;
        private ScrollRectTranslator _usedScrollRectTranslator = null;

        private void OnSelectableChanged( GameObject lastGameObject, GameObject newGameObject )
        {
            // Scrolling happens only when the selection lands on this Selectable and a translator
            // is assigned; the move is animated.
            if ( _usedScrollRectTranslator != null && newGameObject == _selectable.gameObject )
                MoveScrollToSelectable( false );
        }

        private void Awake()
        {
            _rectTransform = transform as RectTransform;
            // Keeps a translator that InitializeWithScrollRectTranslator already set before Awake,
            // instead of overwriting it with the serialized one.
            if ( _usedScrollRectTranslator == null )
            {
                _usedScrollRectTranslator = _scrollRectTranslator;
            }
        }

        private void OnEnable()
        {
            if ( _usedScrollRectTranslator == null )
            {
                // Without a translator there is nothing to move, so no subscription is made until
                // initialization supplies one.
                return;
            }
            PlugSelectableChange();
        }

        private void OnDisable()
        {
            UnplugSelectableChange();
        }

        /// <summary>
        /// Subscribing here unsubscribes first, and only subscribes while enabled; otherwise
        /// OnEnable subscribes later.
        /// </summary>
        public void InitializeWithScrollRectTranslator( ScrollRectTranslator scrollRectTranslator )
        {
            _usedScrollRectTranslator = scrollRectTranslator;

            UnplugSelectableChange();
            if ( isActiveAndEnabled )
                PlugSelectableChange();
        }

        public void Uninitialize()
        {
            _usedScrollRectTranslator = null;

            UnplugSelectableChange();
        }

        public void UpdateScrollIfSelected( bool teleport = false )
        {
            GameObject currentSelected = EventSystem.current.currentSelectedGameObject;

            // Re-scrolls on demand, optionally instantly, but only when this Selectable holds the
            // current EventSystem selection.
            if ( _selectable != null && currentSelected == _selectable.gameObject )
                MoveScrollToSelectable( teleport );
        }

        private void PlugSelectableChange()
        {
            if ( _selectable == null )
            {
                Logger.LogError( GetType().Name, "No Selectable" );
                return;
            }

            // The module must be an InputSystemCustomUIInputModule, since its SelectableChanged
            // event drives the scrolling. The reference is kept so UnplugSelectableChange
            // unsubscribes from the same instance.
            _inputModule = EventSystem.current.currentInputModule as InputSystemCustomUIInputModule;

            if ( _inputModule == null )
            {
                Logger.LogError( GetType().Name, "No DrasarioStandaloneInputModule " );
                return;
            }

            _inputModule.SelectableChanged += OnSelectableChanged;
        }

        private void UnplugSelectableChange()
        {
            if ( _inputModule != null )
            {
                _inputModule.SelectableChanged -= OnSelectableChanged;
                _inputModule = null;
            }
        }

        private void MoveScrollToSelectable( bool teleport = false )
        {
            ScrollRect usedScrollRect = _usedScrollRectTranslator.ScrollRect;
            // A ScrollRect with horizontal scrolling enabled is treated as horizontal even if
            // vertical scrolling is also on.
            var scrollAxis = usedScrollRect.horizontal ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical;
            Vector2 affineDelta = usedScrollRect.GetItemDeltaFromViewport( _rectTransform, scrollAxis );
            _usedScrollRectTranslator.TranslateBy( -affineDelta, teleport );
        }

        private void OnDestroy()
        {
            _rectTransform = null;
            _usedScrollRectTranslator = null;
        }
    }
}
