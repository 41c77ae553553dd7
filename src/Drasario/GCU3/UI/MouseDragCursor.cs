/*
 * Moves a sight element to the mouse position each frame, converting screen pixels to canvas units
 * by the ratio of canvas size to screen size. The cursor is set visible only while the input
 * manager reports that the mouse is not in use. The sight root is active only while nothing
 * prevents its visibility.
 */
using Drasario.Common;
using Drasario.GCU3.Input;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    public sealed class MouseDragCursor : FixedCursor
    {
        [SerializeField] private RectTransform _sightRoot;
        [SerializeField] private RectTransform _canvasRect;
        [SerializeField] private bool _simulateMouseLose;
        
        private Vector2 _scaleFactor = Vector2.one;
        private Vector3 _previousPosition = Vector3.zero;
        
        public override Vector2 GetCursorScreenPosition()
        {
            // Dividing by the scale used in Update turns the canvas-space position back into
            // screen pixels. Example: a canvas 1920 units wide on a 960-pixel screen gives a scale
            // of 2, so a mouse x of 200 becomes local 400 and maps back to 200.
            return _sightRoot.localPosition / _scaleFactor;
        }

        private void Update()
        {
            if (!IsEnabled)
                return;
            
            if (MouseInputPositionManager.Instance.IsUsingMouse == true)
                SetVisible(false, this);
            else
                SetVisible(true, this);
            
            _scaleFactor = new Vector2(_canvasRect.sizeDelta.x / Screen.width, _canvasRect.sizeDelta.y / Screen.height);
            var mousePosition = (Vector3)(MouseInputPositionManager.Instance.MousePosition * _scaleFactor);
            if (mousePosition != _previousPosition)
            {
                _sightRoot.localPosition = mousePosition;
                UpdateSelection();
            }
        }

        protected override void OnVisibilityPreventerChanged()
        {
            bool isEmpty = _visibilityPreventer.IsEmpty();

            if (isEmpty != _sightRoot.gameObject.activeSelf)
            {
                _sightRoot.gameObject.SetActive(isEmpty);
            }
        }
    }
}
