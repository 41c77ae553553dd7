/*
 * Abstract cursor base that supplies the selection ray radii from inspector-set fields and ties
 * IsEnabled to IsInteractable. SetVisible shows or hides the cursor by activating or deactivating
 * its GameObject. Game-mode setup and teardown, sight positioning, camera adjustment, screen-point
 * conversion and activation preventers are all left to subclasses.
 */
using System;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GearClubCommon.UI
{
	public abstract class ICursorNavigator : Drasario.GCU3.UI.ICursor
	{
		public abstract RectTransform SightRoot { get; }
		public abstract Preventer<object> MoveCameraPreventer { get; }
		public abstract event Action		UserMovedCursor;
		public abstract event Action<bool>	InteractableChange;

		/// <summary>
		/// Defaults apply until the inspector overrides them; the CamFar variants are separate
		/// values, not scaled from the near ones.
		/// </summary>
		[SerializeField]
		private float _selectionRayRadius = 1.25f;
		[SerializeField]
		private float _selectionRayRadiusBigger = 2.0f;
		[SerializeField]
		private float _selectionRayRadiusCamFar = 0.8f;
		[SerializeField]
		private float _selectionRayRadiusBiggerCamFar = 2.5f;

		public override float	SelectionRayRadius			{ get { return _selectionRayRadius; } }
		public override float	SelectionRayRadiusBigger	{ get { return _selectionRayRadiusBigger; } }
		public override float	SelectionRayRadiusCamFar	{ get { return _selectionRayRadiusCamFar; } }
		public override float	SelectionRayRadiusBiggerCamFar	{ get { return _selectionRayRadiusBiggerCamFar; } }

		/// <summary>
		/// Reports enabled only while the subclass says it is interactable, with no separate flag
		/// to keep in sync.
		/// </summary>
		public override bool	IsEnabled =>	IsInteractable();

		/// <summary>
		/// The requester argument is ignored, so any caller's false hides the cursor whoever showed
		/// it.
		/// </summary>
		public override void SetVisible(bool visible, System.Object requester)		{ gameObject.SetActive(visible); }

		public abstract void InitAtGameModeStart(GamePriorityContext gamePriorityContext);
        public abstract void UnInitAtGameModeStop();
		public abstract bool IsInteractable();
		public abstract bool IsInitialized();
		public abstract bool IsPriorityConsumed();
		public abstract void ForceSightPosition(Vector3 pos);
		public abstract bool IsInCorrectContextOrFocus();
		public abstract Vector3 GetSightPosition();
		public abstract void AdjustCameraToCursorPosition();
		public abstract Vector2 GetCursorPositionFromScreenPoint(Vector3 screenPoint);
		public abstract float GetPenetrationFromScreenPoint(Vector2 screenPoint);
		public abstract Vector3 GetCameraPosition();
		public abstract Vector3 GetCursorAimedDirection(Vector2 sightPosition);
		public abstract Vector3 GetCursorAimedDirection();
		public abstract void AddActivationPreventer(object obj);
		public abstract void RemoveActivationPreventer(object obj);
		public abstract void SetMenuInfos(RectTransform sightParent, Canvas sightCanvas);
	}

}
