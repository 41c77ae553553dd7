/*
 * Runs the performance shop's workshop screen. It loads the docked vehicle's parts into scrollable
 * panels. It routes controller and pointer input to panel navigation, previews and purchases, and
 * resets the vehicle's customization when the screen is left or the workshop is switched.
 * SetupBuilding records the assigned engineer count and starts InitializePartContainer. While that
 * loader runs, it holds an entry in a Preventer, and the guarded input handlers return early until
 * the entry is gone. Each item press stores its task in _itemButtonPressedTask, so preview
 * handlers and the statistics refresh wait for a pending press before they touch the vehicle.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Task = System.Threading.Tasks.Task;

namespace Drasario.GCU3.UI.PerformanceShop
{
	public sealed class PerformanceShopWorkshopMenuContext : IPerformanceShopBuildingCarDockMenuContext
	{
		// -------------------------------------------------------
		// Fields

		private PerformanceShopWorkshopMenu _workshopMenuHandler;
		/// <summary>
		/// Taken from Building in InitializePartContainer and null before that and after Destroy;
		/// most handlers below dereference it without a check.
		/// </summary>
		private BuildingWorkshop _buildingWorkshop;
		/// <summary>
		/// Page data built from the docked vehicle and fed to the parts container; Destroy deletes
		/// it.
		/// </summary>
		private ScrollableItemsData _buildingWorkshopData;

		/// <summary>
		/// Holds this context while InitializePartContainer is loading; every input override checks
		/// IsEmpty and ignores the event while loading is in progress.
		/// </summary>
		private Preventer<object> _inputPreventer;

		/// <summary>
		/// Task of the most recent item press; WaitForPendingItemButtonPressed awaits it so
		/// previews and refreshes don't overlap a purchase.
		/// </summary>
		private Task _itemButtonPressedTask;

		/// <summary>
		/// Engineer count read from the save at the last SetupBuilding, compared on focus to detect
		/// changes made in other menus.
		/// </summary>
		private int _assignedEngineersCount;
		/// <summary>
		/// Set only when the engineer count changed; InitializePartContainer consumes it once to
		/// reinitialize the statistics of docked vehicles.
		/// </summary>
		private bool _needStatisticsRefresh;

		// -------------------------------------------------------
		// Properties

		public UniqueId ProfileBlueprintUniqueId =>
			_buildingWorkshop != null ? _buildingWorkshop.ProfileBlueprint.UniqueId : UniqueId.Invalid;

		// -------------------------------------------------------
		// Constructors

		public PerformanceShopWorkshopMenuContext(PerformanceShopWorkshopMenu handler, MenuContext ownerContext = null) : base(handler, ownerContext)
		{
			// Zoom axis and pointer drag start disabled, and EnableInputs never touches them, so
			// they stay off for this context's lifetime.
			IsUsingBack = true;
			IsUsingPage = true;
			IsUsingAlternativeMenu = true;
			IsUsingAlternativeMenu2 = true;
			IsUsingZoomAxis = false;
			IsUsingPointerDrag = false;
			IsUsingPointerClick = true;
			IsUsingTab = true;
			EnableUIOnlyWhenFocused = true;

			_workshopMenuHandler = handler;
			_workshopMenuHandler.UpgradeWorkshopAsked += OnUpgradeAsked;
			_workshopMenuHandler.CarChangedAsked += OnCarChangedAsked;

			_inputPreventer = new Preventer<object>();
		}

		// -------------------------------------------------------
		// Destructors

		public override void Destroy()
		{
			// Unsubscribes before the handler reference is cleared; the four parts-container
			// events are the ones added in InitializePartContainer.
			if (_workshopMenuHandler != null)
			{
				_workshopMenuHandler.UpgradeWorkshopAsked -= OnUpgradeAsked;
				_workshopMenuHandler.CarChangedAsked -= OnCarChangedAsked;
				_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPressed -= OnVehicleItemButtonPressed;
				_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPreviewed -= OnVehicleItemButtonPreviewed;
				_workshopMenuHandler.PartsScrollPanelsContainer.ButtonSelectionRegained -= OnVehiclePartButtonSelectionRegained;
				_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPreviewLost -= OnVehiclePartButtonPreviewLost;
				_workshopMenuHandler = null;
			}

			// Async continuations check these fields for null after each await, so clearing them
			// here makes an in-flight load or preview stop early.
			_buildingWorkshop = null;

			if (_buildingWorkshopData != null)
			{
				_buildingWorkshopData.Delete();
				_buildingWorkshopData = null;
			}

			if (_inputPreventer != null)
			{
				_inputPreventer.Delete();
				_inputPreventer = null;
			}

			// Only drops the reference; a running press task is neither awaited nor cancelled
			// here.
			_itemButtonPressedTask = null;

			base.Destroy();
		}

		protected override void SetUpHandler(BaseUIHandler handler)
		{
			base.SetUpHandler(handler);

			// Rebinds to the new handler and attaches the upgrade and car-change events to it.
			_workshopMenuHandler = handler as PerformanceShopWorkshopMenu;
			_workshopMenuHandler.UpgradeWorkshopAsked += OnUpgradeAsked;
			_workshopMenuHandler.CarChangedAsked += OnCarChangedAsked;
		}

		public override void OnMenuHasFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuHasFocus(focusInfos);

			// If the save's engineer count differs from the stored one (for example 2 stored, 3
			// now), the building is rebuilt with a statistics refresh; otherwise focus changes
			// nothing here.
			if (BuildingCarDock != null && BuildingCarDock.DockedActor != null)
			{
				if (GetAssignedEngineersCount(BuildingCarDock) != _assignedEngineersCount)
				{
					_needStatisticsRefresh = true;
					SetupBuilding(BuildingCarDock);
				}
			}
		}

		public override async void OnMenuLostFocus(MenuContextFocusInfos focusInfos = null)
		{
			base.OnMenuLostFocus(focusInfos);

			// Reverting any previewed customization when focus leaves keeps a previewed part from
			// remaining on the car in other menus.
			if (_buildingWorkshop.DockedActor != null)
				await _buildingWorkshop.ResetVehicleCustomization();

		}

		protected override bool AllowDisableUIOnLostFocus(MenuContextFocusInfos focusInfos)
		{
			return GCU3MenuHelper.AllowDisableUIOnLostFocus(focusInfos);
		}

		/// <summary>
		/// Toggles the same flags the constructor enables, plus submit; tab navigation turns them
		/// off while its awaits run and back on afterwards.
		/// </summary>
		private void EnableInputs(bool enable)
		{
			IsUsingBack = enable;
			IsUsingPage = enable;
			IsUsingSubmit = enable;
			IsUsingAlternativeMenu = enable;
			IsUsingAlternativeMenu2 = enable;
			EnableUIOnlyWhenFocused = enable;
			IsUsingTab = enable;
			IsUsingPointerClick = enable;
		}

		private void RefreshBuilding()
		{
			SetupBuilding(_buildingWorkshop);
		}

		// -------------------------------------------------------
		// Manage building

		public override void SetupBuilding(IBuilding building)
		{
			// InitializePartContainer is async void and may return at its first await, so the
			// handler setup and SelectFirstPanel below can run before the parts are loaded; the
			// preventer keeps input blocked until loading ends.
			base.SetupBuilding(building);

			_assignedEngineersCount = GetAssignedEngineersCount(building);

			InitializePartContainer();

			if (Handler is PerformanceShopWorkshopMenu)
			{
				(Handler as PerformanceShopWorkshopMenu).SetupBuilding(building);
			}

			_workshopMenuHandler.PartsScrollPanelsContainer.SelectFirstPanel();
		}

		/// <summary>
		/// Resets customization only when a workshop exists and a vehicle is docked; otherwise
		/// there is nothing to revert.
		/// </summary>
		public override async void OnRemove()
		{
			base.OnRemove();

			if (_buildingWorkshop == null)
				return;

			if (_buildingWorkshop.DockedActor == null)
				return;

			await _buildingWorkshop.ResetVehicleCustomization();
		}

		// -------------------------------------------------------
		// MenuContext inputs

		public override async void _OnPageNext(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnPageNext(eventData);

			// The preview is reset before the panel changes so the next panel's equipped selection
			// starts from the vehicle's actual setup.
			await _buildingWorkshop.ResetVehicleCustomization();

			_workshopMenuHandler.PartsScrollPanelsContainer.TrySelectNext();
			SelectFirstEquippedItem();
		}

		protected override void _OnAlternativeMenu(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnAlternativeMenu(eventData);			
			// Opens the car-change flow on the menu.
			_workshopMenuHandler.OnChangeCarButtonClicked();
		}

		protected override void _OnAlternativeMenu2(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnAlternativeMenu2(eventData);
			// Switches which statistics panel the menu shows.
			_workshopMenuHandler.CycleStatisticsPanel();
		}

		public override async void _OnPagePrevious(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnPagePrevious(eventData);
			await _buildingWorkshop.ResetVehicleCustomization();
			_workshopMenuHandler.PartsScrollPanelsContainer.TrySelectPrevious();
			SelectFirstEquippedItem();
		}

		protected override async void _OnTabNext(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			// Inputs are disabled for the whole navigation sequence and re-enabled both on the
			// missing-module path and after navigation completes.
			EnableInputs(false);
			base._OnTabNext(eventData);

			if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopQuickNavModule quickNavModule))
			{
				IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
				EnableInputs(true);
				return;
			}

			// Part focus view is cancelled and customization reset before moving, so the camera
			// and vehicle are in their neutral state when the next workshop loads.
			_buildingWorkshop.CancelPartFocusingView();
			await _buildingWorkshop.ResetVehicleCustomization();
			await quickNavModule.NavToNextWorkshop();
			SelectFirstEquippedItem();
			EnableInputs(true);
		}

		protected override async void _OnTabPrevious(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			EnableInputs(false);
			base._OnTabNext(eventData);

			if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopQuickNavModule quickNavModule))
			{
				IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopQuickNavModule");
				EnableInputs(true);
				return;
			}

			_buildingWorkshop.CancelPartFocusingView();
			await _buildingWorkshop.ResetVehicleCustomization();
			await quickNavModule.NavToPreviousWorkshop();
			SelectFirstEquippedItem();
			EnableInputs(true);
		}

		protected override async void _OnPointerClick(PointerEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			// A pointer click behaves like page-next: reset, advance panel, select the equipped
			// item.
			base._OnPointerClick(eventData);

			await _buildingWorkshop.ResetVehicleCustomization();
			_workshopMenuHandler.PartsScrollPanelsContainer.TrySelectNext();
			SelectFirstEquippedItem();
		}

		/// <summary>
		/// Cancel, zoom, drag and submit only add the loading guard in front of the base behaviour.
		/// </summary>
		protected override void _OnCancel(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnCancel(eventData);
		}

		protected override void _OnZoom(AxisEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnZoom(eventData);
		}

		protected override void _OnDrag(PointerEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnDrag(eventData);
		}

		protected override void _OnSubmit(BaseEventData eventData)
		{
			if ((_inputPreventer != null) && !_inputPreventer.IsEmpty())
				return;

			base._OnSubmit(eventData);
		}

		/// <summary>
		/// Loads the docked vehicle's data into the parts container. The preventer entry added
		/// first is removed on each return path, so input is blocked exactly while this runs.
		/// </summary>
		private async void InitializePartContainer()
		{
			if (_inputPreventer == null)
				_inputPreventer = new Preventer<object>();

			_inputPreventer.Add(this);

			// When no refresh is needed, the existing panels are kept and input is released
			// immediately.
			if (!NeedRefresh)
			{
				_inputPreventer.Remove(this);
				return;
			}

			_buildingWorkshop = Building as BuildingWorkshop;
			if (_buildingWorkshop == null)
			{
				IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>(GetType().Name, "Could not retrieve the vehicle in the workshop. Building is not dockable.");
				_inputPreventer.Remove(this);
				return;
			}

			// With no vehicle docked, the car-change flow is opened instead of loading parts.
			if (_buildingWorkshop.DockedActor == null)
			{
				_inputPreventer.Remove(this);
				OnCarChangedAsked(true);
				return;
			}

			if (_needStatisticsRefresh)
			{
				// The flag is cleared before awaiting so a second call started during the refresh
				// does not repeat it.
				_needStatisticsRefresh = false;
				await RefreshDockedVehiclesStatistics();

				// Destroy may have run during the await; the null checks stop the load on a
				// torn-down context.
				if (_workshopMenuHandler == null || _buildingWorkshop == null)
				{
					_inputPreventer?.Remove(this);
					return;
				}
			}

			_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPressed += OnVehicleItemButtonPressed;
			_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPreviewed += OnVehicleItemButtonPreviewed;
			_workshopMenuHandler.PartsScrollPanelsContainer.ButtonSelectionRegained += OnVehiclePartButtonSelectionRegained;
			_workshopMenuHandler.PartsScrollPanelsContainer.ButtonPreviewLost += OnVehiclePartButtonPreviewLost;

			// Missing data, a null page list or zero pages hide the parts container; the menu is
			// still initialized below with the vehicle's statistics.
			_buildingWorkshopData = await _buildingWorkshop.CreateScrollableItemsData();
			if (_buildingWorkshopData == null || _buildingWorkshopData.DataPagesList == null || _buildingWorkshopData.DataPagesList.Count == 0)
				_workshopMenuHandler.PartsScrollPanelsContainer.gameObject.SetActive(false);
			else
			{
				// The item pool is prewarmed while the container is still hidden, then shown and
				// filled from the same data.
				await _workshopMenuHandler.PartsScrollPanelsContainer.PrewarmPoolFromDataAsync(
					_buildingWorkshopData,
					4
				);

				if (_buildingWorkshopData == null)
				{
					_inputPreventer?.Remove(this);
					return;
				}

				_workshopMenuHandler.PartsScrollPanelsContainer.gameObject.SetActive(true);

				await _workshopMenuHandler.PartsScrollPanelsContainer.InitializeFromDataAsync(
					_buildingWorkshopData,
					false,
					null,
					8
				);

				if (_workshopMenuHandler == null || _buildingWorkshop == null)
				{
					_inputPreventer?.Remove(this);
					return;
				}
			}

			if (_buildingWorkshop != null && _buildingWorkshop.DockedActor != null)
			{
				// Initializes the menu with the vehicle's latest statistics after the panels
				// exist.
				VehicleStatisticsData stats = _buildingWorkshop.DockedActor.StatisticsModule.LatestData;
				_workshopMenuHandler.Initialize(stats, _buildingWorkshop.DockedActor);
			}

			_inputPreventer.Remove(this);
		}

		/// <summary>
		/// Selects the first active button in the current panel whose part or paint data is marked
		/// Equipped. It leaves the selection unchanged when no vehicle is docked, when there is no
		/// panel or when no button matches.
		/// </summary>
		private void SelectFirstEquippedItem()
		{
			if (_buildingWorkshop.DockedActor == null)
				return;

			ScrollableItemsPanel currentPanel = _workshopMenuHandler.PartsScrollPanelsContainer.CurrentPanel;
			if (currentPanel == null)
				return;

			ItemButton[] buttons = currentPanel.GetComponentsInChildren<ItemButton>();

			if (buttons == null)
				return;

			foreach (ItemButton button in buttons)
			{
				if (button.gameObject.activeSelf == false)
				{
					continue;
				}

				VehiclePartItemDataElement partItemData = button.ItemButtonData as VehiclePartItemDataElement;
				if (partItemData is not null && partItemData.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped)
				{

					button.GetComponent<Selectable>().Select();
					return;
				}

				VehiclePaintItemDataElement paintItemData = button.ItemButtonData as VehiclePaintItemDataElement;
				// Paint entries are compared against the part lock status enum, the same type
				// their LockStatus is checked with.
				if (paintItemData is not null && paintItemData.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped)
				{
					button.GetComponent<Selectable>().Select();
					return;
				}
			}
		}

		/// <summary>
		/// Looks up this building's engineer assignment in the player save, giving 0 when the
		/// building has no entry.
		/// </summary>
		private int GetAssignedEngineersCount(IBuilding building)
		{
			if (GCU3SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData.OwnedEngineers.TryGetBuildingEngineersSaveDataFromBuildingUID(building.BuildingUId, out GCU3BuildingEngineersSaveData savedData))
			{
				return savedData.AssociatedEngineers.Count;
			}

			return 0;
		}

		/// <summary>
		/// Waits for any pending press, then starts InitializeStatistics for every car dock in the
		/// shop that holds a vehicle and awaits them together; with no docked vehicles the list is
		/// empty and WhenAll completes at once.
		/// </summary>
		private async Task RefreshDockedVehiclesStatistics()
		{
			await WaitForPendingItemButtonPressed();

			List<IBuilding> buildings = PerformanceShop.CurrentBuildings;
			List<Task> tasks = new List<Task>(buildings.Count);

			foreach (IBuilding building in buildings)
			{
				if (building is BuildingCarDock dockBuilding && dockBuilding.DockedActor != null)
				{
					tasks.Add(dockBuilding.DockedActor.InitializeStatistics());
				}
			}

			await Task.WhenAll(tasks);
		}

		/// <summary>
		/// Opens the workshop upgrade menu for the current workshop after cancelling the part focus
		/// view; the cast passes null when the workshop is not a PartWorkshop.
		/// </summary>
		private void OnUpgradeAsked()
		{
			if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
			{
				IDrasarioLogger.LogError<Drasario.Game.GameTags.Module>(GetType().Name, "Couldn't retrieve PerformanceShopMenuContainerModule");
				return;
			}

			_buildingWorkshop.CancelPartFocusingView();
			performanceShopMenuContainerModule.PrefabInstance.PerformanceShopWorkshopUpgradeMenu.Initialize(
					_buildingWorkshop as PartWorkshop);

			performanceShopMenuContainerModule.PrefabInstance.PerformanceShopWorkshopUpgradeMenu.Show();

		}

		protected override void RefreshSequence()
		{
		
			// Panels are destroyed before the base refresh runs.
			_workshopMenuHandler.PartsScrollPanelsContainer.DestroyPanels();
			base.RefreshSequence();
		}

		private async Task WaitForPendingItemButtonPressed()
		{
			// The field is copied to a local so a newer press replacing it during the await does
			// not change what is awaited.
			Task pendingTask = _itemButtonPressedTask;
			if (pendingTask != null && !pendingTask.IsCompleted)
			{
				await pendingTask;
			}
		}

		/// <summary>
		/// When selection returns to a button, the gauges are shown again and the item is previewed
		/// on the vehicle.
		/// </summary>
		private async void OnVehiclePartButtonSelectionRegained(ItemButton itemButton)
		{
			await WaitForPendingItemButtonPressed();
			if (_buildingWorkshop == null || _workshopMenuHandler == null)
				return;

			_workshopMenuHandler.SetGaugePanelActive(true);
			await _buildingWorkshop.OnItemButtonPreviewed(itemButton);
		}

		/// <summary>
		/// Losing the preview hides the gauges and passes null to clear the previewed item.
		/// </summary>
		private async void OnVehiclePartButtonPreviewLost(GameObject previewedObject)
		{
			await WaitForPendingItemButtonPressed();
			if (_buildingWorkshop == null || _workshopMenuHandler == null)
				return;

			_workshopMenuHandler.SetGaugePanelActive(false);
			await _buildingWorkshop.OnItemButtonPreviewed(null);
		}

		/// <summary>
		/// Previews the selected item and, for part entries only, updates the gauges from the part
		/// type's description and the vehicle's latest statistics; paint entries are previewed
		/// without a gauge update.
		/// </summary>
		private async void OnVehicleItemButtonPreviewed(ItemButton itemButton)
		{
			await WaitForPendingItemButtonPressed();
			if (_buildingWorkshop == null || _workshopMenuHandler == null)
				return;

			_workshopMenuHandler.SetGaugePanelActive(true);

			await _buildingWorkshop.OnItemButtonPreviewed(itemButton);

			if (itemButton.ItemButtonData is VehiclePartItemDataElement vpitemdata)
			{
				if (vpitemdata.VehiclePart == null)
				{
					IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>("No vehicle part on this element !");
					return;
				}

				VehiclePartTypeDescription description = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehiclePartTypeCatalog>().Data.GetDescription(vpitemdata.VehiclePart.PartTypeId);
				VehicleStatisticsData stats = _buildingWorkshop.DockedActor.StatisticsModule.LatestData;

				_workshopMenuHandler.UpdatePerformancePartGaugesPanel(description, stats, _buildingWorkshop.DockedActor, true);
			}

		}

		/// <summary>
		/// The task is stored before awaiting so preview handlers that fire meanwhile see it as
		/// pending.
		/// </summary>
		private async void OnVehicleItemButtonPressed(ItemButton button)
		{
			_itemButtonPressedTask = HandleItemButtonPressed(button);
			await _itemButtonPressedTask;
		}

		/// <summary>
		/// Applies the press through the workshop. A failed press returns without rebuilding the
		/// panels. A successful part press with a non-default lock status animates a purchase when
		/// the part was Buyable, refreshes the gauges and raises the equipped event. The container
		/// is then reloaded so lock states reflect the change.
		/// </summary>
		private async Task HandleItemButtonPressed(ItemButton button)
		{
			bool isSuccess = await _buildingWorkshop.OnItemButtonPressed(button);

			if (!isSuccess)
				return;

			if (isSuccess)
			{
				if (button.ItemButtonData is VehiclePartItemDataElement vpitemdata)
				{
					if (IsLockStatusAvailable(vpitemdata.LockStatus))
					{

						if (vpitemdata.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
						{
							button.PlayPurchaseAnimation();
						}
						
						VehiclePartTypeDescription description = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehiclePartTypeCatalog>().Data.GetDescription(vpitemdata.VehiclePart.PartTypeId);
						VehicleStatisticsData stats = _buildingWorkshop.DockedActor.StatisticsModule.LatestData;

						_workshopMenuHandler.UpdatePerformancePartGaugesPanel(description, stats, _buildingWorkshop.DockedActor, false);
						_workshopMenuHandler.SendVehiclePartEquippedEvent();
					}
				}
			}

			InitializePartContainer();
		}

		/// <summary>
		/// Treats the enum's default value as the unavailable state; any other status counts as
		/// available.
		/// </summary>
		private bool IsLockStatusAvailable(VehiclePartItemDataElement.VehiclePartLockStatus lockStatus)
		{
			return lockStatus != default(VehiclePartItemDataElement.VehiclePartLockStatus);
		}
	}
}
