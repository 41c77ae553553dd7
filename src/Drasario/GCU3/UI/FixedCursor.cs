/*
 * A cursor locked to the centre of the screen, whose selection-ray radii are serialized fields.
 * Its two events remove a handler before adding it, so subscribing the same delegate twice still
 * yields one call. Visibility is tracked as a Preventer of requester objects: SetVisible(false)
 * adds the requester, SetVisible(true) removes it, and each change activates the GameObject only
 * while the preventer is empty. That activation in turn raises ActivationChange through OnEnable
 * and OnDisable.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Race.UI;
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
	public class FixedCursor : ICursor
	{
		[SerializeField]
		private float _selectionRayRadius = 1.25f;

		[SerializeField]
		private float _selectionRayRadiusBigger = 2;

		[SerializeField]
		private float _selectionRayRadiusCamFar = 0.8f;

		[SerializeField]
		private float _selectionRayRadiusBiggerCamFar = 2.5f;

		public override float SelectionRayRadius { get { return _selectionRayRadius; } }
		public override float SelectionRayRadiusBigger { get { return _selectionRayRadiusBigger; } }
		public override float SelectionRayRadiusCamFar { get { return _selectionRayRadiusCamFar; } }
		public override float SelectionRayRadiusBiggerCamFar { get { return _selectionRayRadiusBiggerCamFar; } }

		public override bool IsEnabled { get { return gameObject.activeInHierarchy; } }

		private Action _mustUpdateSelectionEvent;
		private Action<bool> _activationChangeEvent;

		public override event Action MustUpdateSelection
		{
			add
			{
				_mustUpdateSelectionEvent -= value;
				_mustUpdateSelectionEvent += value;
			}

			remove
			{
				_mustUpdateSelectionEvent -= value;
			}
		}

		public override event Action<bool> ActivationChange
		{
			add
			{
				_activationChangeEvent -= value;
				_activationChangeEvent += value;
			}

			remove
			{
				_activationChangeEvent -= value;
			}
		}

		protected Preventer<object> _visibilityPreventer = new Preventer<object>();

		void Awake()
		{
			_visibilityPreventer.ChangedEvent += OnVisibilityPreventerChanged;
		}

		void OnDestroy()
		{
			_visibilityPreventer.ChangedEvent -= OnVisibilityPreventerChanged;
			_visibilityPreventer.Delete();
		}

		void OnEnable()
		{
			if (_activationChangeEvent != null)
			{
				// Raised from Unity's enable callbacks, so toggling the GameObject outside
				// SetVisible notifies listeners too.
				_activationChangeEvent(true);
			}
		}
		void OnDisable()
		{
			if (_activationChangeEvent != null)
			{
				_activationChangeEvent(false);
			}
		}

		public override void UpdateSelection()
		{
			if (_mustUpdateSelectionEvent != null)
			{
				_mustUpdateSelectionEvent();
			}
		}

		public override Vector2 GetCursorScreenPosition()
		{
			// Integer division, so a 1921×1081 screen gives (960, 540).
			return new Vector2(Screen.width / 2, Screen.height / 2);
		}

		public override void SetVisible(bool visible, object requester)
		{
			if (visible)
			{
				_visibilityPreventer.Remove(requester);
			}
			else
			{
				_visibilityPreventer.Add(requester);
			}
		}

		protected virtual void OnVisibilityPreventerChanged()
		{
			bool isEmpty = _visibilityPreventer.IsEmpty();
			// SetActive is skipped when activeSelf already matches the preventer state.
			if (isEmpty != gameObject.activeSelf)
			{
				gameObject.SetActive(isEmpty);
			}
		}
	}
}
