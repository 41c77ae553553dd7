/*
 * Input context for CarDragMenu. Submit and pointer click finish the drag, while cancel and back
 * abandon it and hide the menu. Alternative menu 2 stores the vehicle in the inventory. Tab
 * next/previous jump between dockable buildings through the current game mode's
 * PerformanceShopQuickNavModule. Primary move, secondary move, zoom and pointer drag steer the
 * free roam club camera. Events that reach their action are marked used through eventData.Use, and
 * the virtual mouse is never displayed.
 */
namespace Drasario.GCU3.Game.PerformanceShop
{
	using Drasario.Core.UI;

	using UnityEngine;
	using UnityEngine.EventSystems;

	using Drasario.GCU3.UI;

	using Drasario.Common;
	using Drasario.Core;
	using Drasario.Core.Game;

	using Drasario.Game.UI;

	public sealed class CarDragMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
	{
		public bool IsMouseDisplayed { get { return false; } }

		/// <summary>
		/// Besides the categories the building placement context also uses, pointer drag is enabled
		/// so the mouse can pan and rotate the camera.
		/// </summary>
		public CarDragMenuContext (CarDragMenu handler, MenuContext ownerContext = null)
			: base (handler, ownerContext, 
				ActionFlags.UseBack | ActionFlags.UseSubmit, 
				OptionFlags.None)
		{
			IsUsingBack = true;
			IsUsingCursorNavigation = true;
			IsUsingSubmit = true;
			IsUsingPrimaryMove = true;
			IsUsingPage = true;
			IsUsingAlternativeMenu2 = true;

			IsUsingSecondaryMove = true;
			IsUsingPrimaryMove = true;

			IsUsingPointerClick = true;
			IsUsingPointerDrag = true;
		}

		protected override void 			_OnSubmit (BaseEventData eventData)
		{
			base._OnSubmit (eventData);

			if(!(Handler is CarDragMenu))
				return;

			(Handler as CarDragMenu).FinishDrag();

			eventData.Use();
		}

		/// <summary>
		/// Cancel and back behave the same way. Each pops the drag sequence, hides the menu and
		/// marks the event used before the base runs. When Handler is not a CarDragMenu, only the
		/// base runs.
		/// </summary>
		protected override void 			_OnCancel (BaseEventData eventData)
		{
			if(Handler is CarDragMenu)
			{
				CarDragMenu carDragMenu = (Handler as CarDragMenu);

				carDragMenu.CancelDrag ();
				carDragMenu.Hide ();

				eventData.Use();
			}

			base._OnCancel(eventData);
		}

		protected override void 			_OnBackMenu (BaseEventData eventData)
		{
			if(Handler is CarDragMenu)
			{
				CarDragMenu carDragMenu = (Handler as CarDragMenu);

				carDragMenu.CancelDrag ();
				carDragMenu.Hide ();

				eventData.Use();
			}

			base._OnBackMenu(eventData);
		}

		/// <summary>
		/// If the game mode has no quick nav module, an error is logged and the event is left
		/// unused.
		/// </summary>
		protected override void 			_OnTabNext (BaseEventData eventData)
		{
			base._OnTabNext (eventData);

			PerformanceShopQuickNavModule performanceShopQuickNavModule;

			if (!Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopQuickNavModule> (out performanceShopQuickNavModule))
			{
				IDrasarioLogger.LogError<Drasario.Game.GameTags.Module> (GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
				return;
			}

			performanceShopQuickNavModule.NavToNextDockableBuilding ();

			eventData.Use();
		}

		protected override void 			_OnTabPrevious (BaseEventData eventData)
		{
			base._OnTabPrevious (eventData);

			PerformanceShopQuickNavModule performanceShopQuickNavModule;

			if (!Drasario.Core.Game.GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType<PerformanceShopQuickNavModule> (out performanceShopQuickNavModule))
			{
				IDrasarioLogger.LogError<Drasario.Game.GameTags.Module> (GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
				return;
			}

			performanceShopQuickNavModule.NavToPreviousDockableBuilding ();

			eventData.Use();
		}

		protected override void 			_OnAlternativeMenu2 (BaseEventData eventData)
		{
			base._OnAlternativeMenu2 (eventData);

			if (!(Handler is CarDragMenu))
				return;

			(Handler as CarDragMenu).PlaceVehicleInInventory ();

			eventData.Use();
		}

		protected override void 			_OnSecondaryMove (AxisEventData eventData)
		{
			base._OnSecondaryMove (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
				clubCameraFreeRoam.Rotate(eventData.moveVector);
		}

		protected override void 			_OnPrimaryMove (AxisEventData eventData)
		{
			base._OnPrimaryMove (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
				clubCameraFreeRoam.Move(eventData.moveVector);
		}

		/// <summary>
		/// Unlike the placement context's step up or down, the raw vertical axis value goes to
		/// UpdateAltitude, so its magnitude matters.
		/// </summary>
		protected override void 			_OnZoom (AxisEventData eventData)
		{
			base._OnZoom (eventData);

			ClubCamera clubCameraFreeRoam = CameraFreeRoamHelpers.GetCurrentGameModeCameraFreeRoam ();

			if (clubCameraFreeRoam != null)
				clubCameraFreeRoam.UpdateAltitude (eventData.moveVector.y);
		}

		/// <summary>
		/// Base handling is not called here, and any mouse button finishes the drag.
		/// </summary>
		protected override void 			_OnPointerClick (PointerEventData eventData)
		{
			if(!(Handler is CarDragMenu))
				return;

			(Handler as CarDragMenu).FinishDrag();

			eventData.Use();
		}

		/// <summary>
		/// Reads the camera straight from PerformanceShopGameMode.Current. The delta is negated so
		/// the camera moves against the pointer: dragging 10 pixels right passes (-10, 0). The left
		/// button pans and the right button rotates. Other buttons leave the event unused.
		/// </summary>
		protected override void 			_OnDrag (PointerEventData eventData)
		{
			base._OnDrag (eventData);

			ClubCamera clubCameraFreeRoam = PerformanceShopGameMode.Current.CameraFreeRoam;

			if (clubCameraFreeRoam == null)
				return;

			if (eventData.button == PointerEventData.InputButton.Left)
			{
				clubCameraFreeRoam.PointerMove(-eventData.delta);
				eventData.Use();
			}

			if (eventData.button == PointerEventData.InputButton.Right)
			{
				clubCameraFreeRoam.PointerRotate(-eventData.delta);
				eventData.Use();
			}
		}
	}

}
