/*
 * Menu context for an installation cinematic. It sends gamepad secondary-move and zoom input to
 * the building's close-up camera when one exists, and ignores cancel input.
 */
using Drasario.Core.UI;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game.PerformanceShop
{
	public class MenuContextInstallationCinematic : MenuContextBuildingSpecializedSelection
	{
		public MenuContextInstallationCinematic(BaseUIHandler handler, IBuilding building, MenuContext ownerContext = null)
			: base(handler, building, ownerContext)
		{
			// Turns on the secondary move and zoom axes so the two overrides below receive input.
			base.IsUsingSecondaryMove = true;
			base.IsUsingZoomAxis = true;
		}

		/// <summary>
		/// Empty and does not call base, so cancel does not leave this context.
		/// </summary>
		protected override void _OnCancel(BaseEventData eventData)
		{
		}

		protected override void _OnSecondaryMove(AxisEventData eventData)
		{
			if (!CanMoveCamera())
			{
				return;
			}
			CameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestMove(eventData);
		}

		protected override void _OnZoom(AxisEventData eventData)
		{
			if (!CanMoveCamera())
			{
				return;
			}
			CameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestZoom(eventData);
		}

		protected void SetupHelpBar()
		{
		}

		/// <summary>
		/// Returns false when the building lacks the close-up interface or its camera is not set,
		/// so input is dropped instead of dereferencing null.
		/// </summary>
		private bool CanMoveCamera()
		{
			if (CameraCloseUpBuilding != null)
			{
				return CameraCloseUpBuilding.CameraCloseUp != null;
			}
			return false;
		}
	}
}
