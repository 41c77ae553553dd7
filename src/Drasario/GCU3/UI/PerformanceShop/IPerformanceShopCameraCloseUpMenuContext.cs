/*
 * Base menu context for shop buildings viewed through a close-up camera. It stores the building
 * passed to SetupBuilding and routes gamepad secondary-move and zoom axes, plus left and right
 * pointer drags, to that building's close-up camera when it has one. Cancelling stops the shop's
 * switch coroutine, clears the shop's faded actor fields, ends the building's selection and plays
 * the back sound.
 */
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.UI;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
	public abstract class IPerformanceShopCameraCloseUpMenuContext : MenuContext, IVirtualMouseDisplayerMenuContext
	{
		private IBuilding _building;
		private ICameraCloseUpBuilding _cameraCloseUpBuilding;
		private PerformanceShopGameMode _performanceShop;

		protected IBuilding Building => _building;
		protected PerformanceShopGameMode PerformanceShop => _performanceShop;

		public bool IsMouseDisplayed => true;

		/// <summary>
		/// The flags and IsUsing properties enable back, primary and secondary move, zoom, tab and
		/// pointer drag. The game mode is read once here from PerformanceShopGameMode.Current.
		/// </summary>
		public IPerformanceShopCameraCloseUpMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext, Drasario.Core.UI.MenuContext.ActionFlags.None | Drasario.Core.UI.MenuContext.ActionFlags.UseBack | Drasario.Core.UI.MenuContext.ActionFlags.UseSecondaryMove | Drasario.Core.UI.MenuContext.ActionFlags.UseZoom, Drasario.Core.UI.MenuContext.OptionFlags.None)
		{
			IsUsingPrimaryMove = true;
			IsUsingSecondaryMove = true;
			IsUsingZoomAxis = true;
			IsUsingTab = true;
			IsUsingPointerDrag = true;
			_performanceShop = PerformanceShopGameMode.Current;
		}

		public override void Destroy()
		{
			_building = null;
			_cameraCloseUpBuilding = null;
			base.Destroy();
		}

		public virtual void SetupBuilding(IBuilding building) 
		{
            _building = building;
            // Null when the building has no close-up camera, in which case camera input is
            // ignored.
            _cameraCloseUpBuilding = _building as ICameraCloseUpBuilding;
        }

		public override void OnRemove()
		{
			base.OnRemove();
		}

		public override void OnContextPushed()
		{
			base.OnContextPushed();
		}

		protected override void _OnCancel(BaseEventData eventData)
		{
			UnfadeActors(_performanceShop);
			_performanceShop.WorkshopSwitchingOriginalBuilding = null;
			_performanceShop.WorkshopSwitchingOriginalBuildingFadedActor = null;
			_performanceShop.FadedActor = null;

			// _building is used without a null check, so SetupBuilding must have run before a
			// cancel.
			_building.EndSelection();

			UISoundManagerFMOD.Instance.PlayUIAction(UISoundAction.Back);

			base._OnCancel(eventData);
		}

		protected override void _OnSecondaryMove(AxisEventData eventData)
		{
			base._OnSecondaryMove(eventData);

			if (CanMoveCamera() == false)
			{
				return;
			}

			// Moving the camera by gamepad first leaves any part focus view.
			_cameraCloseUpBuilding.CancelPartFocusingView();
			_cameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestMove(eventData);
		}

		protected override void _OnZoom(AxisEventData eventData)
		{
			if (CanMoveCamera() == false)
			{
				return;
			}

			_cameraCloseUpBuilding.CameraCloseUp.OnGamepadRequestZoom(eventData);
		}

		/// <summary>
		/// True when no building is set, or when it is a BuildingWorkshop, PaintWorkshop,
		/// RepairWorkshop or BuildingHiringCenter; false for any other building.
		/// </summary>
		protected bool IsPrimaryMoveRequiredForUINavigation()
		{
			if (_building == null || _building is BuildingWorkshop || _building is PaintWorkshop || _building is RepairWorkshop || _building is BuildingHiringCenter)
			{
				return true;
			}
			return false;
		}

		private void UnfadeActors(PerformanceShopGameMode perfShop)
		{
			CoroutineManager.Stop(perfShop.SwitchCoroutine);

			if (perfShop.FadedActor != null)
			{
				perfShop.FadedActor = null;
			}

			if (perfShop.WorkshopSwitchingOriginalBuildingFadedActor != null)
			{
				perfShop.WorkshopSwitchingOriginalBuildingFadedActor = null;
			}

			perfShop.SwitchCoroutine = null;
		}

		private bool CanMoveCamera()
		{
			return _cameraCloseUpBuilding != null && _cameraCloseUpBuilding.CameraCloseUp != null;
		}

		protected override void _OnDrag(PointerEventData eventData)
		{
			if (_cameraCloseUpBuilding == null || _cameraCloseUpBuilding.CameraCloseUp == null)
			{
				return;
			}

			// A left drag moves the camera by the negated pointer delta. A right drag zooms by the
			// raw delta. Each handled drag is marked used.
			if (eventData.button == PointerEventData.InputButton.Left)
			{
				_cameraCloseUpBuilding.CameraCloseUp.PointerMove(-eventData.delta);
				eventData.Use();
			}
			if (eventData.button == PointerEventData.InputButton.Right)
			{
				_cameraCloseUpBuilding.CameraCloseUp.PointerZoom(eventData.delta);
				eventData.Use();
			}
		}
	}
}
