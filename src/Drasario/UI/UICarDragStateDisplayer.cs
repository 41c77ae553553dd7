/*
 * Moves a RectTransform every frame over what the player is working with in the shop: the dragged
 * car, else the selected building's center, else the parent's origin, or the first touch point
 * when there is no main device. Each target is projected to screen space with the main camera,
 * then turned into a local position inside the transform's parent using the canvas camera.
 * OnEnable caches that camera and parent and subscribes to the car-drag sequence's hover changes,
 * which go straight to the hover activator. OnDisable unsubscribes and clears the caches, so
 * positioning depends on OnEnable having run first.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Drasario.Core.Inputs;
using Drasario.Common;
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.UI
{
    public class UICarDragStateDisplayer : UIBehaviour
    {
        /// <summary>
        /// The moved element; its parent must be a RectTransform because OnEnable casts it to one.
        /// </summary>
        [SerializeField, HideInInspector] private RectTransform draggedTransform;
        [SerializeField, HideInInspector] private CarDragHoverStateActivator _hoverStateActivator = new CarDragHoverStateActivator();

        /// <summary>
        /// Null when no shop game mode was running at enable time; UpdateUIPosition then skips the
        /// dragged-car branch.
        /// </summary>
        private GCU3.Game.PerformanceShop.CarDragSequence _currentSequence;
        private Camera _canvasCamera;
        private RectTransform _draggedParent;

        public RectTransform DraggedTransform
        {
            set { this.draggedTransform = value; }
            get { return this.draggedTransform; }
        }

        public CarDragHoverStateActivator HoverStateActivator
        {
            set { this._hoverStateActivator = value; }
            get { return this._hoverStateActivator; }
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // When no shop game mode is running, _currentSequence stays null and UpdateUIPosition
            // treats it as having no dragged car.
            if (GCU3.Game.PerformanceShop.PerformanceShopGameMode.Current)
            {
                _currentSequence = GCU3.Game.PerformanceShop.PerformanceShopGameMode.Current.GetSequence<GCU3.Game.PerformanceShop.CarDragSequence>();
                _currentSequence.HoverStateChanged += OnHoverStateChanged;
            }

            // Takes the camera of the nearest Canvas on this object or its parents. This is null
            // for an overlay canvas, which is the camera value the Unity conversion expects in
            // that case.
            _canvasCamera = base.gameObject.GetComponentInParent<Canvas>().worldCamera; // Get Canvas Camera
            // The cast throws if the parent is a plain Transform. Positions are computed in this
            // parent's local space because localPosition is what gets assigned.
            _draggedParent = (RectTransform)DraggedTransform.parent;

            // Places the element right away, so it does not show at a stale position until the
            // first Update.
            UpdateUIPosition();
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            if (_currentSequence != null)
            {
                _currentSequence.HoverStateChanged -= OnHoverStateChanged;
                _currentSequence = null;
            }

            _canvasCamera = null;
            _draggedParent = null;
        }

        public void Update()
        {
            UpdateUIPosition();
        }

        /// <summary>
        /// Every branch assigns localPosition, so the element always moves. With a main device and
        /// no dragged car or selected building, it snaps to the parent's origin.
        /// </summary>
        private void UpdateUIPosition()
        {
            if (((IInputManager)InputManager.Instance).HasMainDevice)
            {
                Vector2 pos;

                if (_currentSequence != null && _currentSequence.DraggedVehicle != null)
                {
                    // Uses the car's world position, so the element follows the car as it moves
                    // during the drag.
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(_draggedParent, Game.Camera.CameraManager.Instance.MainCamera.WorldToScreenPoint(_currentSequence.DraggedVehicle.transform.position), _canvasCamera, out pos);
                }
                else
                {
                    GCU3.Game.PerformanceShop.IBuilding building = null;

                    GameObject currentSelectedGameObject = EventSystem.current.currentSelectedGameObject;
                    if (currentSelectedGameObject != null)
                    {
                        building = currentSelectedGameObject.GetComponent<GCU3.Game.PerformanceShop.IBuilding>();
                    }

                    // The cast to UnityEngine.Object uses Unity's null comparison, which also
                    // treats a destroyed component as null.
                    if ((UnityEngine.Object)building != null)
                    {
                        RectTransformUtility.ScreenPointToLocalPointInRectangle(_draggedParent, Game.Camera.CameraManager.Instance.MainCamera.WorldToScreenPoint(building.Center), _canvasCamera, out pos);
                    }
                    else
                    {
                        pos = Vector2.zero;
                    }
                }

                this.DraggedTransform.localPosition = pos;
            }
            else
            {
                Vector2 pos;
                // Only touch index 0 is followed; other fingers are ignored.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_draggedParent, TouchDeviceInputManager.GetTouchPosition(0), _canvasCamera, out pos);

                this.DraggedTransform.localPosition = pos;
            }
        }

        /// <summary>
        /// The new hover state is passed on unchanged.
        /// </summary>
        private void OnHoverStateChanged(GCU3.Game.PerformanceShop.CarDragHoverState newState)
        {
            this.HoverStateActivator.SetState(newState);
        }
    }
}
