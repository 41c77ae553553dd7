using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.CoreUI
{
    public class DraggableElement : MonoBehaviour, IDragHandler
    {
        [Tooltip("Select the RectTransform that will be dragged. " +
                 "If none selected, then the GameObject on which is the component will be used.")]
        [SerializeField] private RectTransform _draggedElement;


        //-------------------------------------------------------------------------------------------------
        public void OnDrag(PointerEventData eventData)
        {
            //Do not use event data on dragged event because the calling GameObject is not necessarily the same as
            //The dragged UI

            if (eventData.pointerDrag != gameObject)
                return;

            Vector2 delta = eventData.delta;
            // Adds the screen-space pointer delta to the world position, which matches only on
            // Screen Space Overlay canvases.
            Vector3 newPos = _draggedElement.position
                             + new Vector3(delta.x, delta.y, 0f);

            _draggedElement.position = newPos;
        }
        
        
        /// <summary>
        /// The default target is set in Start, so a drag before Start would hit a null target.
        /// </summary>
        protected void Start()
        {
            //Setup _draggedElement
            if( _draggedElement == null )
                _draggedElement = transform as RectTransform;
        }
    }
}
