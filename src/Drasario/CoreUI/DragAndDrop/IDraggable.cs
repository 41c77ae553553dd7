/*
 * Base for pointer-dragged UI elements. OnBeginDrag records the start point and the grab offset.
 * The element follows the pointer only after StartDrag, which runs when movement from the start
 * point heads close enough to straight up, or, with hold-to-drag, once the pointer has stayed
 * still for the charge time. A static slot gives the drag to one instance at a time, and the
 * others ignore drag events while it is held.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Drasario.CoreUI.DragAndDrop
{
	public abstract class IDraggable : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
	{
		[Header("IDraggable")]
		[SerializeField]
		private float _dragChargeDuration = 0.5f;
		[SerializeField]
		private float _minOrientationDragCoef = 0.8f;
		[SerializeField]
		private bool _useInstantDrag = true;

		private Vector2 _dragStartPosition = Vector2.zero;
		private Vector3 _offset = Vector3.zero;
		private Vector3 _originalPosition = Vector3.zero;
		private bool _isDragged;
		private float _elapsedTime;
		private RectTransform _rectTransform;
		private bool _isPointerDown;
		private bool _isDraggable = true;

		/// <summary>
		/// Shared by all instances; holds the element that owns the current drag, or null.
		/// </summary>
		private static IDraggable _currentDraggable;

		public bool IsDraggable => _isDraggable;
		/// <summary>
		/// Removing before adding keeps a handler registered at most once, so subscribing twice
		/// still gives one call.
		/// </summary>
		public event Action<IDraggable> DragStartedEvent { add { _dragStartedEvent -= value; _dragStartedEvent += value; } remove => _dragStartedEvent -= value; }
		public event Action<IDraggable> DropDraggedEvent { add { _dropDraggedEvent -= value; _dropDraggedEvent += value; } remove => _dropDraggedEvent -= value; }
		public event Action<IDraggable> SetDraggedEvent { add { _setDraggedEvent -= value; _setDraggedEvent += value; } remove => _setDraggedEvent -= value; }
		public event Action ReleaseDraggedEvent { add { _releaseDraggedEvent -= value; _releaseDraggedEvent += value; } remove => _releaseDraggedEvent -= value; }

		private event Action<IDraggable> _dragStartedEvent;
		private event Action<IDraggable> _dropDraggedEvent;
		private event Action<IDraggable> _setDraggedEvent;
		private event Action _releaseDraggedEvent;

		protected void Awake()
		{
			_rectTransform = transform as RectTransform;
		}

		protected virtual void Update()
		{
			if (!_useInstantDrag && _isPointerDown && !_isDragged)
			{
				// Accumulates while the pointer is held. OnDrag resets it on movement, so the
				// charge completes only while the pointer holds still.
				_elapsedTime += Time.deltaTime;
				if (_elapsedTime >= _dragChargeDuration)
				{
					StartDrag();
				}
			}
		}

		protected virtual void OnDestroy()
		{
			_rectTransform = null;
			// Clears the shared slot whichever instance holds it.
			_currentDraggable = null;
		}

		public virtual void ResetPosition()
		{
			transform.position = _originalPosition;
		}

		public virtual void SnapOnPosition(Vector3 position)
		{
			transform.position = position;
		}

		public virtual void Reset()
		{
			_dragStartPosition = Vector2.zero;
			_isDragged = false;
			_elapsedTime = 0;
			_offset = Vector3.zero;
			_originalPosition = Vector3.zero;
		}

		public virtual void OnBeginDrag(PointerEventData eventData)
		{
			// Recorded first, so OnDrag's direction test measures from this press.
			_dragStartPosition = eventData.position;
			if (!IsDraggable)
			{
				return;
			}

			_isPointerDown = true;
			// InitDrag saves the position and the offset but does not set _isDragged; the drag
			// itself starts later, in Update or OnDrag.
			InitDrag(eventData);
		}

		public virtual void OnDrag(PointerEventData eventData)
		{
			// Another instance owns the drag, so this one ignores the event.
			if (_currentDraggable != null && _currentDraggable != this)
			{
				return;
			}

			if (!_isDragged)
			{
				Vector3 upVector = Vector2.up;
				// Direction is measured from the press point, not from the last event. From
				// (100,100) to (103,110) the dot with up is about 0.96, enough to start; to
				// (110,103) it is about 0.29, so the element keeps waiting.
				Vector2 dragDirection = eventData.position - _dragStartPosition;

				if (Vector2.Dot(upVector, dragDirection.normalized) >= _minOrientationDragCoef)
				{
					// InitDrag runs again so the original position and the offset reflect the
					// moment the drag actually starts.
					InitDrag(eventData);
					StartDrag();
				}
			}

			// Any move above one unit squared restarts the hold timer: a delta of (1,1) gives 2
			// and resets it, while (1,0) gives exactly 1 and does not.
			if (eventData.delta.sqrMagnitude > 1)
			{
				_elapsedTime = 0;
			}

			if (!IsDraggable || !_isDragged)
			{
				return;
			}

			if (eventData.pointerDrag == null)
			{
				return;
			}

			if (TryGetMousePositionDrag(eventData, out Vector3 mousePosition))
			{
				// Subtracting the grab offset keeps the point first grabbed under the pointer
				// instead of snapping the pivot to it.
				_rectTransform.position = mousePosition - _offset;
			}
		}

		public virtual void OnEndDrag(PointerEventData eventData)
		{
			if (!IsDraggable)
			{
				return;
			}

			// Fires even when no drag started, as long as the element is draggable. Listeners get
			// the drop and then a null set before the state is cleared.
			_dropDraggedEvent?.Invoke(this);
			_setDraggedEvent?.Invoke(null);
			FinishDrag();
		}

		protected virtual void FinishDrag()
		{
			_isPointerDown = false;
			if (_isDragged)
			{
				_isDragged = false;
				if (_useInstantDrag)
				{
					transform.localScale = Vector3.one;
				}
			}

			// Releases the shared slot only if this instance holds it, leaving another element's
			// drag untouched.
			if (_currentDraggable == this)
			{
				_currentDraggable = null;
			}
		}

		protected virtual void InitDrag(PointerEventData eventData)
		{
			_originalPosition = transform.position;
			bool wasIn = TryGetMousePositionBeginDrag(eventData, out Vector3 mousePosition, out RectTransform draggedObject);
			if (wasIn)
			{
				// If no pointer point was found, the offset from the previous drag is kept.
				_offset = mousePosition - transform.position;
			}

			// Clears the shared slot before StartDrag sets it when called from OnDrag.
			ReleaseDragged();
			// Listeners hear the release first, then this element as the newly dragged one.
			_releaseDraggedEvent?.Invoke();
			_setDraggedEvent?.Invoke(this);
		}

		public static void ReleaseDragged()
		{
			_currentDraggable = null;
		}

		private bool TryGetMousePositionBeginDrag(PointerEventData eventData, out Vector3 pos, out RectTransform draggedObject)
		{
			if (eventData.pointerEnter == null)
			{
				pos = Vector3.zero;
				draggedObject = new RectTransform();
				return false;
			}

			RectTransform rectTransform = eventData.pointerEnter.transform as RectTransform;
			draggedObject = rectTransform;
			// Projects the screen point onto the plane of the element under the pointer, using the
			// press camera; returns false when the projection fails.
			if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rectTransform, eventData.position, eventData.pressEventCamera, out pos))
			{
				return true;
			}
			return false;
		}


		protected bool TryGetMousePositionDrag(PointerEventData eventData, out Vector3 position)
		{
			if (eventData.pointerDrag == null)
			{
				position = Vector3.zero;
				return false;
			}
			// Uses the dragged object's rectangle as the plane, so the element follows the pointer
			// within its own plane.
			if (RectTransformUtility.ScreenPointToWorldPointInRectangle(eventData.pointerDrag.transform as RectTransform, eventData.position, eventData.pressEventCamera, out position))
				return true;
			return false;
		}

		protected virtual void StartDrag()
		{
			_isDragged = true;
			// Claiming the slot is what makes other instances ignore OnDrag until FinishDrag or
			// ReleaseDragged frees it.
			_currentDraggable = this;
			_dragStartedEvent?.Invoke(this);
		}
	}
}
