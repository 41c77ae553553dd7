/*
 * Handles move events for one selectable, using per-direction targets set at runtime and falling
 * back to Unity's own navigation lookup on _selectable. When a target is found, it becomes the
 * selected object and the event is marked used. RemoveOverrides and OnDestroy return every
 * direction to default behaviour.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public class RuntimeNavigationOverrider : MonoBehaviour, IMoveHandler
    {
        [SerializeField] private Selectable _selectable;

        private Selectable _overrideUp;
        private Selectable _overrideDown;
        private Selectable _overrideLeft;
        private Selectable _overrideRight;

        public Selectable Selectable => _selectable;

        /// <summary>
        /// A null argument leaves that direction using the default navigation lookup.
        /// </summary>
        public void SetOverride(in Selectable overrideUp, in Selectable overrideDown, in Selectable overrideLeft, in Selectable overrideRight)
        {
            _overrideUp = overrideUp;
            _overrideDown = overrideDown;
            _overrideLeft = overrideLeft;
            _overrideRight = overrideRight;
        }

        public void RemoveOverrides()
        {
            _overrideUp = null;
            _overrideDown = null;
            _overrideLeft = null;
            _overrideRight = null;
        }

        public void OnMove(AxisEventData eventData)
        {
            // Directions outside the four cases, such as None, leave this null, so nothing is
            // selected.
            Selectable selectable = null;

            switch (eventData.moveDir)
            {
                case MoveDirection.Right:
                    // Unity's overloaded != treats destroyed objects as null, so a destroyed
                    // override falls back to the default lookup.
                    selectable = _overrideRight != null ? _overrideRight : _selectable.FindSelectableOnRight();
                    break;

                case MoveDirection.Up:
                    selectable = _overrideUp != null ? _overrideUp : _selectable.FindSelectableOnUp();
                    break;

                case MoveDirection.Left:
                    selectable = _overrideLeft != null ? _overrideLeft : _selectable.FindSelectableOnLeft();
                    break;

                case MoveDirection.Down:
                    selectable = _overrideDown != null ? _overrideDown : _selectable.FindSelectableOnDown();
                    break;
            }

            if (selectable != null)
            {
                eventData.selectedObject = selectable.gameObject;
                // Marking the event used signals to the event system that the move was handled
                // here.
                eventData.Use();
            }
        }

        private void OnDestroy()
        {
            _overrideUp = null;
            _overrideDown = null;
            _overrideLeft = null;
            _overrideRight = null;
        }
    }
}
