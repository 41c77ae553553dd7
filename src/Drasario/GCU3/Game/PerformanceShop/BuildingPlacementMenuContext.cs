/*
 * Input context for the building placement menu. Submit, left click, page next/previous, cancel
 * and alternative menu 2 become BuildingPlacementMenu actions. Primary move, secondary move and
 * zoom drive the free roam club camera. While the context is pushed, it listens to the shop
 * cursor's MustUpdateSelection so the help bar is rebuilt whenever the selection changes, and it
 * stops listening on removal. Handlers that call the menu first check that Handler is a
 * BuildingPlacementMenu and otherwise skip the menu call. The virtual mouse is never displayed.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
	using Drasario.Core.UI;
	using UnityEngine;
	using UnityEngine.EventSystems;

	using Drasario.GCU3.UI;
	using Drasario.Game.UI;


	using Drasario.Core;
	using Drasario.Core.Game;
	using Drasario.Core.Audio;
	using Drasario.Core.Audio.FMOD;

	public class BuildingPlacementMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
	{
		public bool IsMouseDisplayed { get { return false; } }
		
		private ICursor _cursorNavigator;

		/// <summary>
		/// The base receives only the back and submit flags. The IsUsing properties set below turn
		/// on the other input categories this context reacts to.
		/// </summary>
		public BuildingPlacementMenuContext (BaseUIHandler handler, MenuContext ownerContext)
			: base (handler, ownerContext, 
				ActionFlags.UseBack | ActionFlags.UseSubmit, 
				OptionFlags.None)
		{
			IsUsingBack = true;
			IsUsingCursorNavigation = true;
			IsUsingSubmit = true;
			IsUsingPrimaryMove = true;
			IsUsingZoomAxis = true;
			IsUsingPage = true;
			IsUsingAlternativeMenu2 = true;
			IsUsingSecondaryMove = true;
			IsUsingPointerClick = true;
		}

	    public override void OnContextPushed()
	    {
	        base.OnContextPushed();

	        // The cursor is kept in a field so that OnRemove detaches the handler from the same
	        // cursor it was attached to. A null cursor means no subscription.
	        _cursorNavigator = PerformanceShopGameMode.Current.CameraFreeRoam.Cursor;
	        if (_cursorNavigator != null)
	            _cursorNavigator.MustUpdateSelection += OnCursorUpdateSelection;
	    }

	    public override void OnRemove()
	    {
	        base.OnRemove();

	        if (_cursorNavigator != null)
	            _cursorNavigator.MustUpdateSelection -= OnCursorUpdateSelection;

	        // Cleared so the next push fetches the cursor again.
	        _cursorNavigator = null;
	    }

		/// <summary>
		/// Cancel first reverts the placement through PlacementAction.Cancel and hides the menu,
		/// then base handling runs. The transition sound plays even when Handler is another type.
		/// </summary>
		protected override void 		_OnCancel (BaseEventData eventData)
		{
			if (Handler is BuildingPlacementMenu)
			{
				BuildingPlacementMenu buildingPlacementMenu = (Handler as BuildingPlacementMenu);

				buildingPlacementMenu.CancelAction ();
				buildingPlacementMenu.Hide ();
			}

			UISoundManagerFMOD.Instance.PlayUIAction (UISoundAction.VehicleLaunchToMenu);

			base._OnCancel(eventData);
		}

		protected override void 		_OnSubmit (BaseEventData eventData)
		{
			base._OnSubmit (eventData);

			if (!(Handler is BuildingPlacementMenu))
				return;

			(Handler as BuildingPlacementMenu).ValdiateAction();
		}

		public override void 			_OnPageNext (BaseEventData eventData)
		{
			base._OnPageNext (eventData);

			if (!(Handler is BuildingPlacementMenu))
				return;

			(Handler as BuildingPlacementMenu).RotateClockWiseAction ();
		}

		public override void 			_OnPagePrevious (BaseEventData eventData)
		{
			base._OnPagePrevious (eventData);

			if (!(Handler is BuildingPlacementMenu))
				return;

			(Handler as BuildingPlacementMenu).RotateCounterClockWiseAction ();	
		}

		/// <summary>
		/// Zooming up elevates the camera. Any other direction, including down, descends, so the
		/// axis magnitude is ignored.
		/// </summary>
		protected override void 			_OnZoom (AxisEventData eventData)
		{
			base._OnZoom (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
			{
				if (eventData.moveDir == MoveDirection.Up)
				{
					clubCameraFreeRoam.Elevate();
				}
				else 
				{
					clubCameraFreeRoam.Descend ();
				}
			}
		}

		protected override void 		_OnAlternativeMenu2 (BaseEventData eventData)
		{
			base._OnAlternativeMenu2 (eventData);

			if (!(Handler is BuildingPlacementMenu))
				return;

			(Handler as BuildingPlacementMenu).PlaceBuildingInInventory ();
		}

		/// <summary>
		/// Move and rotate are skipped when the game mode has no free roam camera.
		/// </summary>
		protected override void 			_OnPrimaryMove (AxisEventData eventData)
		{
			base._OnPrimaryMove (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
				clubCameraFreeRoam.Move(eventData.moveVector);
		}

		protected override void 			_OnSecondaryMove (AxisEventData eventData)
		{
			base._OnSecondaryMove (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
				clubCameraFreeRoam.Rotate(eventData.moveVector);
		}

		/// <summary>
		/// Base handling runs for every button, but only a left click validates the placement.
		/// </summary>
		protected override void 			_OnPointerClick (PointerEventData eventData)
		{
			base._OnPointerClick (eventData);

			if (eventData.button != PointerEventData.InputButton.Left)
				return;

			if (!(Handler is BuildingPlacementMenu))
				return;

			(Handler as BuildingPlacementMenu).ValdiateAction ();
		}

		/// <summary>
		/// Raised by the cursor when its selection must update. It rebuilds the help bar so the
		/// drop and store entries follow the new state.
		/// </summary>
		private void OnCursorUpdateSelection()
		{
			(Handler as BuildingPlacementMenu).RefreshUI();
		}

	}
}
