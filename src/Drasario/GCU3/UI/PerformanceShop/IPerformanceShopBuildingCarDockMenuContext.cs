/*
 * Lets the player change which car sits on a car dock building. OnCarChangedAsked opens a vehicle
 * selection menu that lists the player's saved vehicles. A pick, or the menu being hidden without
 * one, is handled by OnVehicleSelected or CarChangedCanceled. A pick that matches the docked car
 * just closes the menu, and a car already docked on another dock is swapped between the two docks.
 * Any other car is built asynchronously, and once built it replaces the docked actor while the
 * previous actor is deposited in the warehouse. SetupBuilding has to run before a menu is opened,
 * because every later step reads the dock it stores.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using UnityEngine;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.GCU3.UI.PerformanceShop
{
	/// <summary>
	/// Adds the submit action to the camera close-up behaviour it inherits, and keeps the selection
	/// menu and any pending vehicle build tied to one dock.
	/// </summary>
	public class IPerformanceShopBuildingCarDockMenuContext : IPerformanceShopCameraCloseUpMenuContext
	{
		private BuildingCarDock _buildingCarDock;
		private PerformanceShopVehicleSelectionMenu _performanceShopVehicleSelectionMenu;
		private VehicleSelectionMenu _backgroundVehicleSelectionMenu;
		/// <summary>
		/// Pending asynchronous vehicle build. An earlier build is aborted and unsubscribed before
		/// a new one starts, and again on Destroy, so its Done no longer calls back into this
		/// context.
		/// </summary>
		private VehicleActorCreationAsyncOperation _vehicleCreationOperation;
		/// <summary>
		/// Set while a build is pending so that further picks are dropped until
		/// OnVehicleInstantiated clears it.
		/// </summary>
		private bool _ignoreVehicleSelected;
		/// <summary>
		/// False while DockedActor is being reassigned during a swap or after a build, and true
		/// otherwise. Subclasses can read it through NeedRefresh.
		/// </summary>
		private bool _needRefresh = true;

		public BuildingCarDock BuildingCarDock => _buildingCarDock;
		protected bool NeedRefresh => _needRefresh;

		public IPerformanceShopBuildingCarDockMenuContext(BaseUIHandler handler, MenuContext ownerContext = null) : base(handler, ownerContext)
		{
			IsUsingSubmit = true;
		}

		/// <summary>
		/// Aborts any pending build and detaches from whichever selection menu is open before the
		/// base teardown runs.
		/// </summary>
		public override void Destroy()
		{
			_buildingCarDock = null;

			if (_vehicleCreationOperation != null)
			{
				_vehicleCreationOperation.Abort();
				_vehicleCreationOperation.Done -= OnVehicleInstantiated;
				_vehicleCreationOperation = null;
			}

			if (_backgroundVehicleSelectionMenu != null)
			{
				// MenuHidden is unsubscribed before Hide, so hiding the menu here cannot run
				// CarChangedCanceled on a context that is being destroyed.
				_backgroundVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
				_backgroundVehicleSelectionMenu.Hide();
				_backgroundVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_backgroundVehicleSelectionMenu = null;
			}

			if (_performanceShopVehicleSelectionMenu != null)
			{
				_performanceShopVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
				_performanceShopVehicleSelectionMenu.Hide();
				_performanceShopVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_performanceShopVehicleSelectionMenu = null;
			}

			base.Destroy();
		}

		public override void SetupBuilding(IBuilding building)
		{
			base.SetupBuilding(building);

			// Null when the building is not a BuildingCarDock. The methods that open menus and
			// handle picks use this field directly, so the building passed in is expected to be a
			// car dock.
			_buildingCarDock = building as BuildingCarDock;
		}

		/// <summary>
		/// With hasBackground, the generic vehicle selection menu is shown. Otherwise the shop's
		/// own selection menu is anchored to the dock's snap hotspot and given the dock's close-up
		/// camera. Both menus send picks to OnVehicleSelected and hiding to CarChangedCanceled.
		/// </summary>
		protected void OnCarChangedAsked(bool hasBackground)
		{
			ScrollableItemsData onLocalPlayerVehicles = CreatePlayerVehiclesScrollableItemsData();

			if (_buildingCarDock.DockedActor != null)
			{
				// The docked car is hidden while the player chooses. CarChangedCanceled,
				// OnVehicleSelected or OnVehicleInstantiated shows it again.
				_buildingCarDock.DockedActor.gameObject.SetActive(false);
			}

			_buildingCarDock.CancelPartFocusingView();

			if (hasBackground == true)
			{
				PerformanceShop.TryGetFirstModuleOfType(out VehicleSelectionMenuModule vehicleSelectionMenuModule);
				_backgroundVehicleSelectionMenu = vehicleSelectionMenuModule.PrefabInstance;
				_backgroundVehicleSelectionMenu.VehicleSelected += OnVehicleSelected;
				_backgroundVehicleSelectionMenu.MenuHidden += CarChangedCanceled;
				_backgroundVehicleSelectionMenu.Initialize(onLocalPlayerVehicles, false);
				_backgroundVehicleSelectionMenu.Show();
				return;
			}

			PerformanceShop.TryGetFirstModuleOfType(out PerformanceShopVehicleSelectionMenuModule shopVehicleSelectionMenuModule);
			_performanceShopVehicleSelectionMenu = shopVehicleSelectionMenuModule.PrefabInstance;
			_performanceShopVehicleSelectionMenu.Initialize(onLocalPlayerVehicles, _buildingCarDock.transform.FindChildRecursively(BuildingCarDock.BuildingSnapHotspotName));

			_performanceShopVehicleSelectionMenu.VehicleSelected += OnVehicleSelected;
			_performanceShopVehicleSelectionMenu.MenuHidden += CarChangedCanceled;
			_performanceShopVehicleSelectionMenu.SetCloseUpCamera(_buildingCarDock.CameraCloseUp);
			_performanceShopVehicleSelectionMenu.Show();
		}

		/// <summary>
		/// Builds a single page with one element per vehicle in the player's save data, in save
		/// order. The vehicle whose model UniqueId matches the docked actor's gets both flags true.
		/// For example, with three saved cars and the second one docked, the flags are false, true,
		/// false; with nothing docked, none is flagged.
		/// </summary>
		protected virtual ScrollableItemsData CreatePlayerVehiclesScrollableItemsData()
		{
			ScrollableItemsData utilsOnLocalPlayerVehicles = new ScrollableItemsData();

			ScrollableItemsDataPage pagePlayerVehicles = new ScrollableItemsDataPage();
			utilsOnLocalPlayerVehicles.AddPage(pagePlayerVehicles);
			foreach (GCU3VehicleSaveData playerVehicleSaveData in GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.Vehicles)
			{
				bool isCurrentVehicle = _buildingCarDock.DockedActor != null && _buildingCarDock.DockedActor.VehicleModel.UniqueId == playerVehicleSaveData.VehicleModel.UniqueId;
				VehicleSelectionDataElement vehicleData = new VehicleSelectionDataElement(playerVehicleSaveData, isCurrentVehicle, isCurrentVehicle);
				pagePlayerVehicles.AddElement(vehicleData);
			}

			return utilsOnLocalPlayerVehicles;
		}

		/// <summary>
		/// Runs when a selection menu is hidden without a pick. It detaches MenuHidden from both
		/// menus and shows the docked car again.
		/// </summary>
		private void CarChangedCanceled()
		{
			if (_performanceShopVehicleSelectionMenu != null)
			{
				_performanceShopVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
			}

			if (_backgroundVehicleSelectionMenu != null)
			{
				_backgroundVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
			}

			if (_buildingCarDock != null && _buildingCarDock.DockedActor != null)
			{
				_buildingCarDock.DockedActor.gameObject.SetActive(true);
			}

			// if the docked car has been sold
			if ((_buildingCarDock == null) || (_buildingCarDock.DockedActor == null))
			{
				// end selection on warehouse garage
				Building.EndSelection();
			}
		}

		/// <summary>
		/// MenuHidden is detached first, so that hiding the menu further down is not treated as a
		/// cancel.
		/// </summary>
		private void OnVehicleSelected(GCU3VehicleSaveData vehicleSaveData)
		{
			if (_performanceShopVehicleSelectionMenu != null)
			{
				_performanceShopVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
			}

			if (_backgroundVehicleSelectionMenu != null)
			{
				_backgroundVehicleSelectionMenu.MenuHidden -= CarChangedCanceled;
			}

			// A build is pending, so the pick is dropped and the menu stays open.
			if (_ignoreVehicleSelected == true)
			{
				return;
			}

			// if the selected car is the same as the docked car.
			if ((_buildingCarDock.DockedActor != null) && (_buildingCarDock.DockedActor.VehicleModel.UniqueId == vehicleSaveData.VehicleModel.UniqueId))
			{
				if (_buildingCarDock.DockedActor != null)
				{
					_buildingCarDock.DockedActor.gameObject.SetActive(true);
				}

				if (_performanceShopVehicleSelectionMenu != null)
				{
					_performanceShopVehicleSelectionMenu.Hide();
					_performanceShopVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
					_performanceShopVehicleSelectionMenu = null;
				}

				if (_backgroundVehicleSelectionMenu != null)
				{
					_backgroundVehicleSelectionMenu.Hide();
					_backgroundVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
					_backgroundVehicleSelectionMenu = null;
				}

				return;
			}

			// does the docked vehicle exists on another car dock building?
			if (TryGetBuildingWithDockedVehicle(vehicleSaveData.VehicleModel.UniqueId, out BuildingCarDock buildingCarDock))
			{
				if (_buildingCarDock.DockedActor != null)
				{
					_buildingCarDock.DockedActor.gameObject.SetActive(true);
				}

				// switch the cars
				VehicleActor currentCarDockedActor = buildingCarDock.DockedActor;
				
				// Swaps the actors between the two docks. For example, if this dock holds X and
				// the other dock holds Y, picking Y leaves this dock with Y and the other with X.
				// If this dock was empty, the other dock ends up empty.
				_needRefresh = false;
				buildingCarDock.DockedActor = _buildingCarDock.DockedActor;
				_buildingCarDock.DockedActor = currentCarDockedActor;
				_needRefresh = true;
			}
			// if the vehicle hasn't already been docked, instanciate it and dock it.
			else
			{
				// Blocks further picks until the build finishes. The menu stays open while the
				// build runs.
				_ignoreVehicleSelected = true;

				PerformanceShop.TryGetFirstModuleOfType(out PerformanceShopVehicleActorCreationModule vehicleActorCreationModule);
				// An earlier build is aborted and unsubscribed, so only the newest result can be
				// docked.
				if (_vehicleCreationOperation != null)
				{
					_vehicleCreationOperation.Abort();
					_vehicleCreationOperation.Done -= OnVehicleInstantiated;
					_vehicleCreationOperation = null;
				}
				_vehicleCreationOperation = vehicleActorCreationModule.CreateVehicleAsyncOperation(vehicleSaveData);
				_vehicleCreationOperation.Done += OnVehicleInstantiated;
				_vehicleCreationOperation.Execute();

				// Returns without closing the menu or refreshing, because OnVehicleInstantiated
				// does both when the build completes.
				return;
			}

			// In the close-up parking menu, the car now docked has its part opener triggers
			// re-enabled.
			if (_buildingCarDock.MenuType == PerformanceShopBuildingMenuTypes.CloseUpCarParking)
			{
				if (_buildingCarDock.DockedActor != null)
				{
					_buildingCarDock.DockedActor.GetComponent<Vehicles.PartsOpener.PartOpener>().CallEnableTriggers();
				}
			}

			if (_buildingCarDock.DockedActor != null)
			{
				_buildingCarDock.DockedActor.gameObject.SetActive(true);
			}

			if (_performanceShopVehicleSelectionMenu != null)
			{
				_performanceShopVehicleSelectionMenu.Hide();
				_performanceShopVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_performanceShopVehicleSelectionMenu = null;
			}

			if (_backgroundVehicleSelectionMenu != null)
			{
				_backgroundVehicleSelectionMenu.Hide();
				_backgroundVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_backgroundVehicleSelectionMenu = null;
			}

			// Only the swap branch reaches this point; it re-selects the dock so the
			// selected-building sequence shows the new car.
			RefreshSequence();
		}

		/// <summary>
		/// Re-runs BuildingSelectedSequence on this dock. It is virtual so that subclasses can
		/// change what a refresh does.
		/// </summary>
		protected virtual void RefreshSequence()
		{
			// refresh sequence
			PerformanceShop.GetSequence<BuildingSelectedSequence>().Select(_buildingCarDock);
		}

		/// <summary>
		/// Completes a build started by OnVehicleSelected.
		/// </summary>
		private void OnVehicleInstantiated(IAsyncOperation asyncOperation)
		{
			asyncOperation.Done -= OnVehicleInstantiated;
			// Picks are accepted again whatever the outcome of the build.
			_ignoreVehicleSelected = false;

			VehicleActorCreationAsyncOperation vehicleActorCreationAO = asyncOperation as VehicleActorCreationAsyncOperation;

			// if an error occurred while instantiating the prefab, or it's canceled, or if the dock is null.
			if ((vehicleActorCreationAO == null) || (vehicleActorCreationAO.Error != null) || (vehicleActorCreationAO.IsSuccessFull == false) || (_buildingCarDock == null))
			{
				// wake up existing actor if it exists
				if (_buildingCarDock != null && _buildingCarDock.DockedActor != null)
				{
					_buildingCarDock.DockedActor.gameObject.SetActive(true);
				}

				return;
			}

			// From here on the build succeeded: the menu is closed, the previous car is deposited
			// in the warehouse, and the new actor is docked and shown.
			_needRefresh = false;
			if (_performanceShopVehicleSelectionMenu != null)
			{
				_performanceShopVehicleSelectionMenu.Hide();
				_performanceShopVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_performanceShopVehicleSelectionMenu = null;
			}

			if (_backgroundVehicleSelectionMenu != null)
			{
				_backgroundVehicleSelectionMenu.Hide();
				_backgroundVehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
				_backgroundVehicleSelectionMenu = null;
			}

			VehicleActor currentDockedActor = _buildingCarDock.DockedActor;

			if (currentDockedActor != null)
			{
				// deposit the previous vehicle in the warehouse
				PerformanceShop.Warehouse.DepositVehicle(currentDockedActor, false);
			}

			// set the new docked actor
			_buildingCarDock.DockedActor = vehicleActorCreationAO.VehicleActor;

			if (_buildingCarDock.DockedActor != null)
			{
				_buildingCarDock.DockedActor.gameObject.SetActive(true);
			}

			_needRefresh = true;
			// refresh sequence
			RefreshSequence();
		}

		/// <summary>
		/// Scans the shop's current buildings, skipping this dock, and returns the first other
		/// BuildingCarDock whose docked actor's model has the given UniqueId. The out value is null
		/// when no dock matches.
		/// </summary>
		private bool TryGetBuildingWithDockedVehicle(UniqueId vehicleModel, out BuildingCarDock buildingCarDock)
		{
			foreach (IBuilding ibuilding in PerformanceShop.CurrentBuildings)
			{
				if (ibuilding == _buildingCarDock)
				{
					continue;
				}

				if (ibuilding is BuildingCarDock carDock)
				{
					if ((carDock.DockedActor != null) && (carDock.DockedActor.VehicleModel.UniqueId == vehicleModel))
					{
						buildingCarDock = carDock;
						return true;
					}
				}
			}

			buildingCarDock = null;
			return false;
		}
	}
}
