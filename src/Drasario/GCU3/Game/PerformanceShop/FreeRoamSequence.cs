/*
 * Handles taps and long presses in the shop's idle state. StartSequence subscribes OnObjectsTap
 * and OnVehicleHeld to shop events and hides the grid layer from the main camera; StopSequence
 * unsubscribes them. A long press on a vehicle whose dock allows grabbing pushes a car drag
 * sequence. A tap is checked against notifications, then furniture, then buildings, then vehicles,
 * returning true only when a notification or a building acts on it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Camera;
using Drasario.GCU3.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.UI;
using UnityEngine;
using CameraManager = Drasario.Game.Camera.CameraManager;

namespace Drasario.GCU3.Game.PerformanceShop
{
	[AddComponentMenu("")]
	public class FreeRoamSequence : IPerformanceShopSequence
	{
		protected override void Initialize()
		{
			base.Initialize();
		}

		public override void StartSequence()
		{
			base.StartSequence();

			Shop.TapOnObjects += OnObjectsTap;
			Shop.HoldOnVehicle += OnVehicleHeld;

			// Clears only the grid layer's bit in the culling mask; StopSequence does not set it
			// back.
			CameraManager.Instance.GetMainFrame().Camera.cullingMask &= ~(1 << PerformanceShopHelper.PERFORMANCE_SHOP_GRID_LAYER);
		}

		public override void StopSequence()
		{
			// Unsubscribing is skipped when there is no shop.
			if (null != Shop)
			{
				Shop.TapOnObjects -= OnObjectsTap;
				Shop.HoldOnVehicle -= OnVehicleHeld;
			}

			base.StopSequence();
		}

		private void OnVehicleHeld(VehicleActor heldVehicle, Vector2 touchPosition)
		{
			// A vehicle without a dock module is logged and the hold is ignored.
			if (!heldVehicle.TryGetFirstModule<BuildingCarDockActorModule>(out BuildingCarDockActorModule BuildingCarDockModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Sequence>(GetType().Name, "Coulnd't retrieve BuildingCarDockActorModule on actor " + heldVehicle.name, null);
				return;
			}
			
			if(BuildingCarDockModule.CurrentDock.CanVehicleBeGrabbed())
			{
				CarDragSequence _carDragSequence = Shop.GetSequence<CarDragSequence>();
				// The drag sequence comes from the shop and must be initialized with the vehicle
				// and touch position before it is pushed.
				_carDragSequence.InitBeforeStart(heldVehicle, CarDragControlStyle.Touch, touchPosition, true);
				SelfPushSequence(_carDragSequence);
			}
		}

		private bool OnObjectsTap(List<GameObject> tappedObjects)
		{
			// Did we tap a notification ?
			GameObject notificationObject = tappedObjects.Find((GameObject tapObject)=>{ return tapObject.GetComponentInParent<UpgradeNotification>() != null; });
			// If NotifyUpgrade returns false, the tap falls through to the furniture and building
			// checks.
			if (null != notificationObject && notificationObject.GetComponentInParent<UpgradeNotification>().NotifyUpgrade())
				return true;

			// Did we tap a piece of furniture ?
			GameObject tappedFurniture = tappedObjects.Find((GameObject tapObject) => { return tapObject.GetComponentInParent<BuildingFurniture>() != null; });
			if (null == tappedFurniture)
			{
				// Otherwise, did we tap a building ?
				tappedFurniture = tappedObjects.Find((GameObject tapObject) => { return tapObject.GetComponentInParent<IBuilding>() != null; });
			}
			// Furniture and building hits both resolve to the IBuilding found in the tapped
			// object's parents.
			IBuilding building = null != tappedFurniture ? tappedFurniture.GetComponentInParent<IBuilding>() : null;

			if (null == building)
			{
				GameObject vehicleActor = tappedObjects.Find((GameObject tapObject) => { return tapObject.GetComponentInParent<VehicleActor>() != null; });

				if (null != vehicleActor && vehicleActor.GetComponentInParent<VehicleActor>().TryGetFirstModule<BuildingCarDockActorModule>(out BuildingCarDockActorModule BuildingCarDockModule))
				{
					building = BuildingCarDockModule.CurrentDock;
					// A tapped vehicle always returns false here, so its dock is never selected by
					// a tap.
					return false;
				}
			}

			if (null != building && building.CanBeSelected())
			{
				building.ForceSelection();
				return true;
			}

			return false;
		}
	}
}
