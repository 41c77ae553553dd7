/*
 * Runs the menu shown while the player is at a car dealer station. Initialize starts the station's
 * close-up camera, sets up the maker logo and stat gauges, prices the vehicle model with passive
 * modifiers, and fills a scrollable panel with paint palettes grouped into one page per zone. Show
 * subscribes to the paint container's button events and Hide unsubscribes and ends the close-up,
 * so the two calls must stay paired. Container callbacks are relayed through the menu's own
 * events, and a confirmed purchase raises CarBought with the actor and its modified prices.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Core.FileSystem;
using Drasario.Common;
using Drasario.Store;
using static Drasario.GCU3.Catalogs.TypedPalettes;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.CarDealer;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.Vehicle;
using TMPro;
using Drasario.Core.UI;
using Drasario.Core.Game;
using Drasario.Core.Localization;
using Drasario.Core;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Statistics;
using UnityEngine.EventSystems;
using Drasario.Game.Save;

namespace Drasario.GCU3.UI.CarDealer
{
	[UseVisualElements]
	public sealed class CarDealerStationMenu :
		IRefreshableEdgeBarsMenu<CarDealerStationMenuContext>
	{
		#region Public members

		public LocalizedString AlreadyBoughtLocalizedString => _alreadyBoughtLocalizedString;

		public LocalizedString LockedLocalizedString => _lockedLocalizedString;

		public LocalizedString BuyLocalizedString => _buyLocalizedString;

		public PerformancePartGaugesPanel StatisticsGaugesPanel => _statisticsGaugesPanel;

		public ScrollableItemsPanelsContainer PaintScrollableItemsPanelContainer => _paintScrollableItemsPanelContainer;
		public CarDealerStation CurrentStation => _currentStation;

		/// <summary>
		/// All four public events remove the handler before adding it, so adding the same delegate
		/// twice still leaves one subscription and it is invoked once per raise.
		/// </summary>
		public event Action<VehicleActor, GCU3Currency[]> CarBought
		{
			add
			{
				_carBoughtEvent -= value;
				_carBoughtEvent += value;
			}
			remove => _carBoughtEvent -= value;
		}

		public event Action<GameObject> OnElementLostFocus
		{
			add
			{
				_elementLostFocusEvent -= value;
				_elementLostFocusEvent += value;
			}
			remove => _elementLostFocusEvent -= value;
		}

		public event Action<IItemDataElement> OnElementPreviewed
		{
			add
			{
				_elementPreviewedEvent -= value;
				_elementPreviewedEvent += value;
			}
			remove => _elementPreviewedEvent -= value;
		}

		public event Action<IItemDataElement> OnElementPressed
		{
			add
			{
				_elementPressedEvent -= value;
				_elementPressedEvent += value;
			}
			remove => _elementPressedEvent -= value;
		}

		#endregion

		/// <summary>
		/// Detaches from the container and from any pending buy confirmation, then drops every
		/// reference and subscriber list before the base teardown.
		/// </summary>
		protected override void OnDestroy()
		{
			if (_paintScrollableItemsPanelContainer != null)
			{
				_paintScrollableItemsPanelContainer.ButtonPressed -= OnScrollableItemPressed;
				_paintScrollableItemsPanelContainer.ButtonPreviewed -= OnScrollableItemPreviewed;
				_paintScrollableItemsPanelContainer.ButtonSelectionRegained -= OnScrollableItemPreviewed;
				_paintScrollableItemsPanelContainer.ButtonPreviewLost -= OnScrollableItemLost;
			}

			if (_modalConfirmMenu != null)
			{
				_modalConfirmMenu.ConfirmationChoosed -= OnBuyConfirmationChoosed;

				_modalConfirmMenu = null;
			}

			_buyButton = null;
			_currentStation = null;
			_carBoughtEvent = null;
			_elementLostFocusEvent = null;
			_elementPreviewedEvent = null;
			_elementPressedEvent = null;
			_carDealerStationInteractionMenu = null;
			base.OnDestroy();
		}

		/// <summary>
		/// Order matters here: the close-up starts first, and the confirm menu is looked up only
		/// once and then cached. Stats are computed asynchronously before the gauges are first
		/// filled. Without an actor, only the logo is set up and the buy button and paint panel
		/// stay hidden.
		/// </summary>
		public async Task Initialize(CarDealerStation carDealerStation)
		{
			_currentStation = carDealerStation;
			_currentStation.StartCloseUp();

			if ((_modalConfirmMenu == null) && (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<ModalConfirmMenuModule>(out ModalConfirmMenuModule confirmMenuModule)))
			{
				_modalConfirmMenu = confirmMenuModule.PrefabInstance;
			}

			await _vehicleConstructorLogoHandler.Initialize(_currentStation.CurrentActor);

			if (_currentStation.CurrentActor == null)
			{
				_buyButton.gameObject.SetActive(false);
				_paintScrollableItemsPanelContainer.gameObject.SetActive(false);
				return;
			}

			VehicleStatisticsData statisticsData = await _currentStation.CurrentActor.StatisticsModule.ComputeStatisticsAsync();

			// Each newly shown vehicle starts with its current stats, not the max stats.
			_maxStatsShown = false; // Default value

			_statisticsGaugesPanel.FirstInitialize(statisticsData, _currentStation.CurrentActor);

			_buyButton.gameObject.SetActive(true);
			_paintScrollableItemsPanelContainer.gameObject.SetActive(true);

			// Pricing needs the passive module, so without it neither the buy button nor the paint
			// list is set up.
			if (!BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<PassivesGamemodeModule>(out _passiveModule))
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, "The is no [PassivesGamemodeModule] in this gamemode !");
				return;
			}

			if (_currentStation != null)
			{
				InitializeBuyButton();
			}

			InitializePaintScrollablePanelContainer(carDealerStation.CurrentActor);
		}

		/// <summary>
		/// The label only changes when a string is passed; otherwise the previous label stays.
		/// </summary>
		public void DisableBuyButton(LocalizedString buttonTextLocalizedString = null)
		{
			_buyButtonUIHandler.SetDisabled(true);
			_buyButtonUIHandler.SetNegativeButton(true);
			_buyButton.interactable = false;

			if (buttonTextLocalizedString != null)
			{
				_buyButtonLocalizedText.enabled = true;
				_buyButtonLocalizedText.SetUniqueId(buttonTextLocalizedString.Identifier);
			}
		}

		/// <summary>
		/// With canBuy false, the button stays interactable but gets the negative style.
		/// InitializeBuyButton adds no click listener in that case, so pressing it does nothing.
		/// </summary>
		public void EnableBuyButton(bool canBuy = true, LocalizedString buttonTextLocalizedString = null)
		{
			_buyButtonUIHandler.SetDisabled(false);
			_buyButtonUIHandler.SetNegativeButton(!canBuy);
			_buyButton.interactable = true;

			if (buttonTextLocalizedString != null)
			{
				_buyButtonLocalizedText.enabled = true;
				_buyButtonLocalizedText.SetUniqueId(buttonTextLocalizedString.Identifier);
			}
		}

		public void SelectNextPaintPanel()
		{
			_paintScrollableItemsPanelContainer.TrySelectNext();
		}

		public void SelectPreviousPaintPanel()
		{
			_paintScrollableItemsPanelContainer.TrySelectPrevious();
		}

		/// <summary>
		/// A null, empty or whitespace identifier hides the paint name label instead of setting it.
		/// </summary>
		public void SetPaintLocalizedName(string identifier)
		{
			if (identifier.IsNullOrWhiteSpace())
			{
				SetPaintLocalizedNameActive(false);
			}
			else
			{
				SetPaintLocalizedNameActive(true);
				_paintNameLocaliazedText.SetUniqueId(identifier);
			}
		}

		public override void Show()
		{
			// The guard keeps a second Show from subscribing the container handlers twice.
			if (IsShown)
			{
				return;
			}
			base.Show();
			_paintScrollableItemsPanelContainer.ButtonPressed += OnScrollableItemPressed;
			_paintScrollableItemsPanelContainer.ButtonPreviewed += OnScrollableItemPreviewed;
			// Regaining selection is treated like a new preview, so listeners see the focused item
			// again.
			_paintScrollableItemsPanelContainer.ButtonSelectionRegained += OnScrollableItemPreviewed;
			_paintScrollableItemsPanelContainer.ButtonPreviewLost += OnScrollableItemLost;

			ResetHelpBarAndMaxStats();
		}

		public override void Hide()
		{
			// This reference is only set once RequestShowInteractionMenu has run.
			if (_carDealerStationInteractionMenu != null)
			{
				_carDealerStationInteractionMenu.PartOpenerUIComponent.CloseAllParts();
			}
			// C# ignores removing a handler that was never added, so Hide is harmless even without
			// a prior Show.
			_paintScrollableItemsPanelContainer.ButtonPressed -= OnScrollableItemPressed;
			_paintScrollableItemsPanelContainer.ButtonPreviewed -= OnScrollableItemPreviewed;
			_paintScrollableItemsPanelContainer.ButtonSelectionRegained -= OnScrollableItemPreviewed;
			_paintScrollableItemsPanelContainer.ButtonPreviewLost -= OnScrollableItemLost;
			if (_currentStation != null)
			{
				// Pairs with StartCloseUp in Initialize.
				_currentStation.EndCloseUp();
			}
			base.Hide();
		}

		public void RequestShowInteractionMenu()
		{
			// Shows the interaction menu before initializing it with the current station. It is
			// cached so Hide can close its parts later.
			if (BaseSceneSingleton<GameModeManager>.Instance.CurrentGameMode.TryGetFirstModuleOfType<CarDealerMenuContainerModule>(out CarDealerMenuContainerModule carDealerMenuContainerModule))
			{
				_carDealerStationInteractionMenu = carDealerMenuContainerModule.PrefabInstance.CarDealerStationInteractionMenu;
				_carDealerStationInteractionMenu.Show();
				_carDealerStationInteractionMenu.Initialize(_currentStation);
			}
		}

		public void RequestCameraMove(AxisEventData eventData)
		{
			// Any part focus is cancelled first, so the gamepad move drives the close-up camera
			// freely.
			_currentStation.CancelCameraPartFocus();
			_currentStation.CameraCloseUp.OnGamepadRequestMove(eventData);
		}

		/// <summary>
		/// Toggles the gauges between the model's max stats and the actor's latest computed stats.
		/// If the model has no max stats, it returns early, so neither the flag nor the help bar
		/// changes.
		/// </summary>
		public void RequestShowMaxStats()
		{
			VehicleActor vehicleActor = _currentStation.CurrentActor;
			if (!_maxStatsShown)
			{
				if (!vehicleActor.VehicleModel.VehicleDescription.GetExtension<MinMaxStatsVehicleDescriptionExtension>().TryGetMaxStats(out VehicleStatisticsData data))
				{
					return;
				}
				_statisticsGaugesPanel.RefreshStatistics(data, vehicleActor, true);
				_maxStatsShown = true;
			}
			else
			{
				_statisticsGaugesPanel.RefreshStatistics(vehicleActor.StatisticsModule.LatestData, vehicleActor, false);
				_maxStatsShown = false;
			}
			RequestHelpBarRefresh();
		}

		/// <summary>
		/// Appends to the base elements either the hide-max-stats set or the show-max-stats set,
		/// chosen by the current toggle state.
		/// </summary>
		public override IReadOnlyList<UniqueId> GetHelpBarElementUniqueIds()
		{
			List<UniqueId> helpbarElements = new List<UniqueId>();

			helpbarElements.AddRange(base.GetHelpBarElementUniqueIds());

			if (_maxStatsShown)
			{
				helpbarElements.AddRange(_hideMaxStatsHelpBarElements);
			}
			else
			{
				helpbarElements.AddRange(_maxStatsHelpBarElements);
			}

			return helpbarElements;
		}

		/// <summary>
		/// Only clears the flag and refreshes the help bar; Show calls this each time the menu
		/// opens.
		/// </summary>
		public void ResetHelpBarAndMaxStats()
		{
			_maxStatsShown = false;
			RequestHelpBarRefresh();
		}

		[Header("Vehicle Buy Panel")]
		[SerializeField]
		private Button _buyButton;
		[SerializeField]
		private LocalizedTextMeshPro _buyButtonLocalizedText;
		[SerializeField]
		private TextMeshProUGUI _priceText;
		[SerializeField]
		private LocalizedString _alreadyBoughtLocalizedString;
		[SerializeField]
		private LocalizedString _lockedLocalizedString;
		[SerializeField]
		private LocalizedString _buyLocalizedString;
		[SerializeField]
		private ButtonUIHandler _buyButtonUIHandler;
		/// <summary>
		/// Paint zones offered as pages, in this list order; ids missing from the paints catalog
		/// are logged and skipped.
		/// </summary>
		[SerializeField]
		[Header("Paint Options")]
		[UniqueIdLinkerAttribute(typeof(VehiclePaintZone))]
		private List<UniqueId> _installablePaintZones = new List<UniqueId>();
		[Header("Paints")]
		[SerializeField]
		private LocalizedTextMeshPro _paintNameLocaliazedText;
		[SerializeField]
		private ScrollableItemsPanelsContainer _paintScrollableItemsPanelContainer;
		[Header("Statistics")]
		[SerializeField]
		private PerformancePartGaugesPanel _statisticsGaugesPanel;
		[Header("Constructor Logo")]
		[SerializeField]
		private VehicleConstructorLogoHandler _vehicleConstructorLogoHandler;

		[Header("Helpbar")]
		[SerializeField]
		[UniqueIdLinkerAttribute(typeof(HelpBarElement))]
		private List<UniqueId> _maxStatsHelpBarElements = new List<UniqueId>(); //Max Stats

		[SerializeField]
		[UniqueIdLinkerAttribute(typeof(HelpBarElement))]
		private List<UniqueId> _hideMaxStatsHelpBarElements = new List<UniqueId>(); //Max Stats, Hide Stats


		private CarDealerStation _currentStation;

		/// <summary>
		/// Prices after passive modifiers, one entry per currency; null when the model has no price
		/// entry.
		/// </summary>
		private List<GCU3Currency> _currentCarPrices;

		private PassivesGamemodeModule _passiveModule;

		private ModalConfirmMenu _modalConfirmMenu;

		private CarDealerStationInteractionMenu _carDealerStationInteractionMenu;

		private bool _maxStatsShown = false;

		private Action<VehicleActor, GCU3Currency[]> _carBoughtEvent;
		private Action<GameObject> _elementLostFocusEvent;
		private Action<IItemDataElement> _elementPreviewedEvent;
		private Action<IItemDataElement> _elementPressedEvent;

		/// <summary>
		/// A handler is attached on every press and removed in OnBuyConfirmationChoosed, so each
		/// prompt has exactly one listener.
		/// </summary>
		private void OnBuyButtonPressed()
		{
			if (_currentStation == null)
			{
				return;
			}

			_modalConfirmMenu.Initialize(null);
			_modalConfirmMenu.ConfirmationChoosed += OnBuyConfirmationChoosed;
			_modalConfirmMenu.Show();
		}

		private void OnBuyConfirmationChoosed(bool confirmed, object data)
		{
			// Unsubscribes before checking the choice, so a cancel also leaves no handler behind.
			_modalConfirmMenu.ConfirmationChoosed -= OnBuyConfirmationChoosed;

			if (!confirmed)
			{
				return;
			}

			// ToArray hands subscribers a copy of the price list, not the menu's own list.
			_carBoughtEvent?.Invoke(_currentStation.CurrentActor, _currentCarPrices.ToArray());
		}

		/// <summary>
		/// Builds one page per configured zone that yields at least one palette, titled with the
		/// zone's localized name. Each element carries an empty price list and the Constructor
		/// palette type, since paints here are only previewed, not sold.
		/// </summary>
		private void InitializePaintScrollablePanelContainer(VehicleActor vehicleActor)
		{
			VehiclePaintsCatalog vehiclePaintsCatalog = BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<VehiclePaintsCatalog>();
			ScrollableItemsData paintOptionsScrollableItemsData = new ScrollableItemsData();

			VehicleActorCustomizationModule vehicleActorCustomizationModule = vehicleActor.CustomizationModule as VehicleActorCustomizationModule;

			foreach (UniqueId installablePaintZonesId in _installablePaintZones)
			{
				if (!vehiclePaintsCatalog.Data.Configuration.TryGetPaintZone(installablePaintZonesId, out VehiclePaintZone vehiclePaintZone))
				{
					IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"No PaintZone for id {installablePaintZonesId}.");
					continue;
				}

				Dictionary<VehiclePaintPalette, VehiclePartItemDataElement.VehiclePartLockStatus> installablePaintDescriptions = new Dictionary<VehiclePaintPalette, VehiclePartItemDataElement.VehiclePartLockStatus>();
				GetVehiclePaintDescriptionsByZone(vehiclePaintZone, vehicleActor.VehicleModel, vehicleActorCustomizationModule, ref installablePaintDescriptions);
				// Zones with no usable palette, or with no paint applied on the actor, get no
				// page.
				if (installablePaintDescriptions.Count == 0)
				{
					continue;
				}
				IPageData pageData = new LocalizedTitlePageData(vehiclePaintZone.LocalizedName.Identifier);
				ScrollableItemsDataPage paintOptionsPage = new ScrollableItemsDataPage(pageData);
				paintOptionsScrollableItemsData.AddPage(paintOptionsPage);

				foreach (KeyValuePair<VehiclePaintPalette, VehiclePartItemDataElement.VehiclePartLockStatus> dictionaryEntry in installablePaintDescriptions)
				{
					IReadOnlyList<GCU3Currency> price = new List<GCU3Currency>();
					IDataElement dataElement = new VehiclePaintItemDataElement(dictionaryEntry.Key, dictionaryEntry.Value,
						vehicleActor.VehicleModel.VehicleDescription.UniqueId, price, PaletteType.Constructor);
					paintOptionsPage.AddElement(dataElement);
				}
			}

			_paintScrollableItemsPanelContainer.InitializeFromData(paintOptionsScrollableItemsData, false);
		}

		/// <summary>
		/// Removes every palette in which any zoned paint is excluded from random selection.
		/// Iterating backwards keeps RemoveAt from shifting entries not yet visited. Example: [A,
		/// B, C] with B excluded; i=2 keeps C, i=1 removes B, i=0 keeps A, leaving [A, C].
		/// </summary>
		private void RemoveLockedPaintFromList(ref List<VehiclePaintPalette> paintPalettes)
		{
			for (int i = paintPalettes.Count - 1; i >= 0; i--)
			{
				bool isExcluded = false;
				foreach (VehicleZonedPaint zonedPaint in paintPalettes[i].ZonedPaints)
				{
					if (zonedPaint.PaintDescription.GetExtension<ExcludedFromRandomSelectionPaintDescriptionExtension>().IsExcludedFromRandomPaintSelection)
					{
						isExcluded = true;
						break;
					}
				}

				if (isExcluded)
				{
					paintPalettes.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// The dictionary is filled only when palettes remain and the actor has a paint for this
		/// zone. The palette currently applied is marked Equipped and the rest Equip.
		/// Dictionary.Add throws if the same palette is listed twice.
		/// </summary>
		private void GetVehiclePaintDescriptionsByZone(VehiclePaintZone paintZone, VehicleModel vehicleModel, VehicleActorCustomizationModule customizationModule, ref Dictionary<VehiclePaintPalette, VehiclePartItemDataElement.VehiclePartLockStatus> paintDescriptions)
		{
			List<VehiclePaintPalette> paintPalettes = new List<VehiclePaintPalette>();
			vehicleModel.RetrieveInstallablePaints(paintZone, ref paintPalettes);
			RemoveLockedPaintFromList(ref paintPalettes);

			if (paintPalettes.Count > 0 && TryGetVehicleActorPaintForPaintZone(paintZone, customizationModule, out VehicleActorPaint paintApplied))
			{
				foreach (VehiclePaintPalette paint in paintPalettes)
				{
					if (paintApplied.VehiclePaint == paint)
					{
						paintDescriptions.Add(paint, VehiclePartItemDataElement.VehiclePartLockStatus.Equipped);
					}
					else
					{
						paintDescriptions.Add(paint, VehiclePartItemDataElement.VehiclePartLockStatus.Equip);
					}
				}
			}
		}

		/// <summary>
		/// Old listeners are cleared first, so a listener from a previous vehicle cannot survive a
		/// re-initialization.
		/// </summary>
		private void InitializeBuyButton()
		{
			_buyButton.onClick.RemoveAllListeners();
			_priceText.text = "";
			GCU3PlayerSaveData playerSaveData = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>().PlayerSaveData;
			_currentCarPrices = null;
			UniqueId vehicleModelId = _currentStation.CurrentActor.VehicleModel.UniqueId;
			GCU3WalletSaveData walletSaveData = playerSaveData.Wallet;
			ItemPricesData priceData = BaseSceneSingleton<DatabaseManager>.Instance.GetScriptableObject<ItemPricesData>();
			if (!priceData.TryGetVehicleModelPrice(vehicleModelId, out VehicleModelCurrency vehicleModelCurrency))
			{
				IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"No Vehicle Price for model id {vehicleModelId}.");
				return;
			}

			_currentCarPrices = new List<GCU3Currency>();
			_currentCarPrices.AddRange(vehicleModelCurrency.VehicleModelPrice);

			// Each currency gets the passive module's additive change for the (model, currency
			// type) pair. Example: 10000 credits with a modifier of -1500 becomes 8500.
			List<GCU3Currency> tempModifiedCurrencies = new List<GCU3Currency>();
			foreach (var currency in _currentCarPrices)
			{
				Tuple<UniqueId, UniqueId> tag = new Tuple<UniqueId, UniqueId>(vehicleModelId, currency.CurrencyTypeId);
				int costChange = _passiveModule.GetValueModifierToApply(currency.Credits, tag);
				tempModifiedCurrencies.Add(new GCU3Currency(currency.Credits + costChange, currency.CurrencyTypeId));
			}
			// The adjusted values replace the list in place, so later checks and CarBought both
			// use the modified prices.
			_currentCarPrices.Clear();
			_currentCarPrices.AddRange(tempModifiedCurrencies);

			if (_currentStation.CurrentActor == null) // This means the car needs unlock.
			{
				DisableBuyButton(_lockedLocalizedString);
				return;
			}

			// An owned model shows the already-bought label on a disabled button, and no price is
			// shown.
			if (playerSaveData.OwnsVehicleModel(vehicleModelId))
			{
				DisableBuyButton(_alreadyBoughtLocalizedString);

				return;
			}

			string priceText = "";
			bool canBuy = true;
			CurrencyTypeDataMapper typesMapper = BaseSceneSingleton<DatabaseManager>.Instance.GetScriptableObject<CurrencyTypeDataMapper>();
			// canBuy stays true only if the wallet covers every currency. Each price is styled by
			// its own affordability and joined with single spaces, with no trailing space.
			// Example: two prices where only the first is affordable give canBuy false and two
			// styled entries.
			for (int i = 0; i < _currentCarPrices.Count; i++)
			{
				GCU3Currency vehicleModelPrice = _currentCarPrices[i];
				bool canAfford = GCU3CurrencyHelper.CanBuy(walletSaveData.Currencies, vehicleModelPrice);
				canBuy &= canAfford;
				priceText += vehicleModelPrice.Format(Drasario.Game.CurrencyFormatStyle.TextMeshPro_SkinnyFont, canAfford);

				if (i < _currentCarPrices.Count - 1)
				{
					priceText += " ";
				}
			}

			_priceText.text = priceText;
			EnableBuyButton(canBuy, _buyLocalizedString);
			if (canBuy)
			{
				_buyButton.onClick.AddListener(OnBuyButtonPressed);
			}
		}

		private void SetPaintLocalizedNameActive(bool isActive)
		{
			_paintNameLocaliazedText.gameObject.SetActive(isActive);
		}

		/// <summary>
		/// Returns the first of the actor's sorted paints whose main zone is this zone, so the list
		/// order decides any tie.
		/// </summary>
		private bool TryGetVehicleActorPaintForPaintZone(VehiclePaintZone paintZone, VehicleActorCustomizationModule customizationModule, out VehicleActorPaint vehicleActorPaintResult)
		{
			foreach (VehicleActorPaint paintPalette in customizationModule.SortedPaintPalettes)
			{
				if (paintPalette.MainPaintZone == paintZone)
				{
					vehicleActorPaintResult = paintPalette;
					return true;
				}
			}
			vehicleActorPaintResult = null;
			return false;
		}

		/// <summary>
		/// Relays the item data of the focused button to OnElementPreviewed subscribers.
		/// </summary>
		private void OnScrollableItemPreviewed(ItemButton itemButton)
		{
			_elementPreviewedEvent?.Invoke(itemButton.ItemButtonData);
		}

		private void OnScrollableItemPressed(ItemButton itemButton)
		{
			_elementPressedEvent?.Invoke(itemButton.ItemButtonData);
		}

		/// <summary>
		/// Passes on the game object that lost focus, not item data.
		/// </summary>
		private void OnScrollableItemLost(GameObject gameObject)
		{
			_elementLostFocusEvent?.Invoke(gameObject);
		}
	}
}
