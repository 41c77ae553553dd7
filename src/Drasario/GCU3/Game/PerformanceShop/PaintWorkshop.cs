/*
 * Builds the paint shop pages for the docked vehicle and handles previewing, buying and equipping
 * paints. CreateScrollableItemsData has to run first, because it caches the catalog configuration
 * extension and the passives module that the per-zone description builder reads. For each
 * configured zone it then builds one page, with a separator heading per palette type. Each paint
 * is given a lock status of Equipped, Equip, Buyable or Locked, or it is dropped when its
 * main-currency price is -1. Previewing applies a paint with the SwitchPaint flag false; pressing
 * buys the paint if needed, records ownership, applies it with the flag true and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Common;
using Drasario.Racing.Vehicle.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class PaintWorkshop : BuildingWorkshop
    {
        /// <summary>
        /// Zone ids resolved through the paint catalog configuration when pages are built. Their
        /// order sets the page order, and an id that does not resolve is logged and skipped.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePaintZone))]
        private List<UniqueId> _installablePaintZones = new List<UniqueId>();

        #region Variables

        /// <summary>
        /// Backing field for SelectedZone. SelectionModeActivated fills the close-up selection data
        /// only while this is null.
        /// </summary>
        private VehiclePaintZone _selectedZone = null;

        /// <summary>
        /// Assigned in CreateScrollableItemsData. It is read by GetVehiclePaintDescriptionsByZone
        /// together with the extension below, so building descriptions before that call would
        /// dereference null.
        /// </summary>
        private PassivesGamemodeModule _passivesGamemodeModule = null;
        private GCU3VehicleCatalogConfigurationExtension _vehicleCatalogConfigurationExtension = null;
        #endregion

        #region Event

        /// <summary>
        /// Raised by SelectedZone only when the value changes. CancelPartFocusingView also clears
        /// the stored zone and raises it with null.
        /// </summary>
        private Action<VehiclePaintZone> _selectedZoneChangedEvent = null;

        /// <summary>
        /// Handlers are added to and removed from the zone-changed delegate, so subscribers receive
        /// the new zone, or null when the zone is cleared.
        /// </summary>
        public event Action<VehiclePaintZone> SelectedTypeChanged
        {
            add { _selectedZoneChangedEvent += value; }
            remove { _selectedZoneChangedEvent -= value; }
        }

        public VehiclePaintZone SelectedZone
        {
            get => _selectedZone;
            // Assigning the zone that is already stored raises nothing, so repeated previews
            // within one zone do not notify subscribers again.
            private set
            {
                if (_selectedZone != value)
                {
                    _selectedZone = value;
                    _selectedZoneChangedEvent?.Invoke(_selectedZone);
                }
            }
        }

        /// <summary>
        /// Clears all references and every subscriber before the base teardown, so no handler can
        /// run against this destroyed workshop.
        /// </summary>
        public override void OnDestroy()
        {
            _selectedZone = null;
            _passivesGamemodeModule = null;
            _vehicleCatalogConfigurationExtension = null;
            _selectedZoneChangedEvent = null;

            base.OnDestroy();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Scans SortedPaintPalettes in order and returns the first entry whose MainPaintZone
        /// equals the zone. On false the out value is null.
        /// </summary>
        private bool TryGetVehicleActorPaintForPaintZone(VehiclePaintZone paintZone,
            VehicleActorCustomizationModule customizationModule, out VehicleActorPaint vehicleActorPaintResult)
        {
            List<VehicleActorPaint> vehicleActorPaints = customizationModule.SortedPaintPalettes;
            foreach (VehicleActorPaint vehicleActorPaint in vehicleActorPaints)
            {
                if (vehicleActorPaint.MainPaintZone == paintZone)
                {
                    vehicleActorPaintResult = vehicleActorPaint;
                    return true;
                }
            }

            vehicleActorPaintResult = null;
            return false;
        }

        /// <summary>
        /// Linear equality scan over the collection. An empty collection gives false.
        /// </summary>
        private bool HasPaint(IReadOnlyCollection<UniqueId> paintCollection, UniqueId paintId)
        {
            foreach (UniqueId painUniqueId in paintCollection)
            {
                if (paintId == painUniqueId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An item counts as prohibited only when an entry in the main currency has exactly -1
        /// credits. For example, prices [main:-1, other:50] give true, while [main:0] or [other:-1]
        /// give false.
        /// </summary>
        private bool IsItemProhibited(VehicleItemCurrencyData vehicleItemCurrencyData, CurrencyTypeDataMapper currencyMapper)
        {
            int currenciesLength = vehicleItemCurrencyData.VehicleItemPrice.Count;
            for (int i = 0; i < currenciesLength; i++)
            {
                GCU3Currency itemCurrency = vehicleItemCurrencyData.VehicleItemPrice[i];
                if (itemCurrency.CurrencyTypeId == currencyMapper.MainCurrencyUid &&
                    itemCurrency.Credits == -1)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Appends to the dictionary in two passes. The first pass covers the shared palettes from
        /// the typed palette configuration, grouped under each palette's own type, and checks
        /// ownership against a per-vehicle list keyed by the vehicle model id. The second pass
        /// covers the model's own paints, which are always grouped under Constructor, and checks
        /// ownership against the global paint list or a free price.
        /// </summary>
        private void GetVehiclePaintDescriptionsByZone(UniqueId vehicleDescriptionId,
            VehiclePaintZone paintZone, VehicleActorCustomizationModule customizationModule,
            ref Dictionary<TypedPalettes.PaletteType, List<VehiclePaintItemDataElement>> paintDescriptions,
            ItemPricesData itemPricesData)
        {
            List<VehiclePaintPalette> paintToInclude = new List<VehiclePaintPalette>();

            GCU3PlayerSaveModule playerSaveModule = Drasario.Game.Save.SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            CurrencyTypeDataMapper currencyMapper = DatabaseManager.Instance.GetScriptableObject<CurrencyTypeDataMapper>();

            foreach (TypedPalettes typedPalette in _vehicleCatalogConfigurationExtension.TypedPalettes)
            {
                foreach (VehiclePaintPalette paint in typedPalette.PaletteIdList)
                {
                    // Only palettes whose main zone is the requested zone are listed on this
                    // zone's page.
                    if (paint.GetMainZone() != paintZone)
                    {
                        continue;
                    }

                    // A paint without a price entry is logged and left off the page entirely.
                    if (itemPricesData.TryGetPaintData(paint.UniqueId, out VehicleItemCurrencyData vehiclePaintPriceData) == false)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"No currency found for common paint {paint}");
                        continue;
                    }

                    // The checks run in a fixed precedence: Equipped, then owned (Equip), then the
                    // -1 price drop, then Locked. An owned paint therefore stays listed even when
                    // its price is -1. In this pass a free price alone does not give Equip.
                    VehiclePartItemDataElement.VehiclePartLockStatus status = VehiclePartItemDataElement.VehiclePartLockStatus.Buyable;
                    // A paint is Equipped when the actor's currently applied paint for this zone
                    // is this exact palette.
                    if (TryGetVehicleActorPaintForPaintZone(paintZone, customizationModule, out VehicleActorPaint vehicleActorPaintResult) &&
                        vehicleActorPaintResult.VehiclePaint == paint)
                    {
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;
                    }
                    else if (playerSaveModule.PlayerSaveData.OwnedCosmetics.TryGetCommonPaintsForVehicle(DockedActor.VehicleModel.UniqueId, out var ownedPaint) &&
                             ownedPaint.Contains(paint.UniqueId))
                    {
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Equip;
                    }
                    else if (IsItemProhibited(vehiclePaintPriceData, currencyMapper))
                    {
                        continue;
                    }
                    else if (_vehicleCatalogConfigurationExtension.TryGetTypedPalettesFromPaletteId(paint.UniqueId, out var typedPalettes) &&
                             typedPalettes.IsLockedByDefault && _passivesGamemodeModule.IsTargetUnlocked(typedPalettes.Type) == false)
                    {
                        // A paint is Locked only when its typed palette is locked by default and
                        // the passives module has not unlocked that palette type. Otherwise it
                        // stays Buyable.
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
                    }

                    IReadOnlyList<GCU3Currency> itemCurrency = vehiclePaintPriceData.VehicleItemPrice;
                    TypedPalettes.PaletteType paletteType = typedPalette.Type;
                    var paintData = new VehiclePaintItemDataElement(paint, status, vehicleDescriptionId,
                        itemCurrency, paletteType);

                    // The list for a palette type is created on its first paint. Because of this,
                    // the page builder only finds types that received at least one paint.
                    if (paintDescriptions.ContainsKey(paintData.PaletteType) == false)
                    {
                        paintDescriptions[paintData.PaletteType] = new List<VehiclePaintItemDataElement>();
                    }

                    paintDescriptions[paintData.PaletteType].Add(paintData);
                }
            }

            // Fills paintToInclude with the vehicle model's own paints for this zone.
            DockedActor.VehicleModel.RetrieveInstallablePaints(paintZone, ref paintToInclude);

            // If the actor has no applied paint in this zone, the whole vehicle-specific list is
            // left out, not only its Equipped check.
            if (paintToInclude.Count > 0 &&
                TryGetVehicleActorPaintForPaintZone(paintZone, customizationModule, out VehicleActorPaint vehicleActorPaint))
            {
                foreach (VehiclePaintPalette vehiclePaint in paintToInclude)
                {
                    if (itemPricesData.TryGetPaintData(vehiclePaint.UniqueId, out VehicleItemCurrencyData vehiclePaintPriceData) == false)
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"No currency found for vehicle paint {vehiclePaint}");
                        continue;
                    }

                    VehiclePartItemDataElement.VehiclePartLockStatus status = VehiclePartItemDataElement.VehiclePartLockStatus.Buyable;
                    if (vehicleActorPaint.VehiclePaint == vehiclePaint)
                    {
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;
                    }
                    else if (HasPaint(playerSaveModule.PlayerSaveData.OwnedCosmetics.PaintsList, vehiclePaint.UniqueId) ||
                             GCU3Currency.IsFree(vehiclePaintPriceData.VehicleItemPrice))
                    {
                        // Paints that are already owned globally, or whose price
                        // GCU3Currency.IsFree accepts, are shown as Equip, so pressing them skips
                        // payment.
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Equip;
                    }
                    else if (IsItemProhibited(vehiclePaintPriceData, currencyMapper))
                    {
                        continue;
                    }
                    else if (_vehicleCatalogConfigurationExtension.TryGetTypedPalettesFromPaletteId(vehiclePaint.UniqueId, out var typedPalettes) &&
                             typedPalettes.IsLockedByDefault && _passivesGamemodeModule.IsTargetUnlocked(typedPalettes.Type) == false)
                    {
                        status = VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
                    }

                    // These paints are always filed under Constructor. OnItemButtonPressed uses
                    // that type to record a purchase in the global paint list that HasPaint checks
                    // above.
                    var paintData =
                        new VehiclePaintItemDataElement(vehiclePaint, status, DockedActor.VehicleModel.VehicleDescription.UniqueId,
                            vehiclePaintPriceData.VehicleItemPrice, TypedPalettes.PaletteType.Constructor);

                    if (paintDescriptions.ContainsKey(paintData.PaletteType) == false)
                    {
                        paintDescriptions[paintData.PaletteType] = new List<VehiclePaintItemDataElement>();
                    }

                    paintDescriptions[paintData.PaletteType].Add(paintData);
                }
            }
        }

        #region ScrollableItemsData

        /// <summary>
        /// Extends the base pages with one page per resolvable zone that has at least one listable
        /// paint. It caches the configuration extension and the passives module as a side effect,
        /// so it must run before the button handlers that rely on those descriptions.
        /// </summary>
        public override async Task<ScrollableItemsData> CreateScrollableItemsData()
        {
            ScrollableItemsData scrollableItemsData = await base.CreateScrollableItemsData();
            VehiclePaintsCatalog vehiclePaintsCatalog = DatabaseManager.Instance.GetCatalog<VehiclePaintsCatalog>();
            VehicleActorCustomizationModule actorCustomizationModule = DockedActor.CustomizationModule as VehicleActorCustomizationModule;
            ItemPricesData itemPricesData = DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();
            VehicleCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            _vehicleCatalogConfigurationExtension =
                vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>();

            var gamemode = GameModeManager.Instance;
            // Without a passives module the method returns null and the base pages are discarded,
            // so callers must handle a null result.
            if (gamemode.CurrentGameMode.TryGetFirstModuleOfType(out _passivesGamemodeModule) == false)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>("There is no [PassivesGamemodeModule] in this gamemode !");
                return null;
            }

            foreach (UniqueId paintZoneId in _installablePaintZones)
            {
                if (vehiclePaintsCatalog.Data.Configuration.TryGetPaintZone(paintZoneId, out var paintZone) == false)
                {
                    IDrasarioLogger.LogError<GCU3Tags.Vehicle>(GetType().Name, $"No PaintZone for id {paintZoneId}.");
                    continue;
                }

                Dictionary<TypedPalettes.PaletteType, List<VehiclePaintItemDataElement>> paintDescriptions = new();
                GetVehiclePaintDescriptionsByZone(DockedActor.VehicleModel.VehicleDescription.UniqueId, paintZone, actorCustomizationModule,
                    ref paintDescriptions, itemPricesData);

                // A zone with no listable paints gets no page at all.
                if (paintDescriptions.Count == 0)
                {
                    continue;
                }

                var vehiclePaintZonesPage = new ScrollableItemsDataPage(new LocalizedTitlePageData(paintZone.LocalizedName.Identifier));
                scrollableItemsData.AddPage(vehiclePaintZonesPage);

                // Sections are written in configuration order rather than dictionary order. A type
                // that appears in the dictionary gets a section only if the configuration lists a
                // typed palette of that type.
                foreach (TypedPalettes paletteType in _vehicleCatalogConfigurationExtension.TypedPalettes)
                {
                    if (paintDescriptions.ContainsKey(paletteType.Type) == false) continue;

                    // If no palette of this type can be found, the error is logged and the paints
                    // are still added, without a heading.
                    if (_vehicleCatalogConfigurationExtension.TryFindTypedPaletteOfGivenType(paletteType.Type, out var typePalette))
                    {
                        var separatorDataElement = new SeparatorDataElement(typePalette.LocalizedName.Identifier, true);
                        vehiclePaintZonesPage.AddElement(separatorDataElement);
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GCU3Tags.UI>(GetType().Name, $"Could not get TypedPalettes of type {paletteType.Type}");
                    }

                    vehiclePaintZonesPage.AddElementRange(paintDescriptions[paletteType.Type]);
                }
            }

            return scrollableItemsData;
        }

        #region Item on button selected/pressed

        /// <summary>
        /// Always returns false. Data that is not a paint element, a null button, or a paint built
        /// for a different vehicle description clears the selected zone and the shown name.
        /// Otherwise it selects the paint's main zone, applies the paint with the flag false and
        /// shows its localized name.
        /// </summary>
        public override async Task<bool> OnItemButtonPreviewed(ItemButton itemButton)
        {
            await base.OnItemButtonPreviewed(itemButton);

            if (itemButton?.ItemButtonData is not VehiclePaintItemDataElement vehiclePaintItemDataElement ||
                vehiclePaintItemDataElement.VehicleDescriptionId !=
                DockedActor.VehicleModel.VehicleDescription.UniqueId)
            {
                SelectedZone = null;
                SetPaintNameIdentifier(string.Empty);
                return false;
            }

            SelectedZone = vehiclePaintItemDataElement.PaintPalette.GetMainZone();
            VehicleActorCustomizationModule vehicleActorCustomizationModule =
                DockedActor.CustomizationModule as VehicleActorCustomizationModule;
            vehicleActorCustomizationModule.SwitchPaint(vehiclePaintItemDataElement.PaintPalette, false);
            SetPaintNameIdentifier(vehiclePaintItemDataElement.PaintPalette.LocalizedName.Identifier);
            return false;
        }

        /// <summary>
        /// Does nothing when there is no current game mode or when the mode has no menu container
        /// module.
        /// </summary>
        private void SetPaintNameIdentifier(string identifier)
        {
            var gamemode = GameModeManager.Instance.CurrentGameMode;

            if (gamemode == null)
            {
                return;
            }

            if (gamemode.TryGetFirstModuleOfType(
                    out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
            {
                performanceShopMenuContainerModule.PrefabInstance.WorkshopMenu
                    .SetPaintLocalizedName(identifier);
            }
        }

        /// <summary>
        /// Acts only when the base handler returns true, and returns false for Locked paints. A
        /// Buyable paint must pass the affordability check, the confirm dialog and TryBuyItem
        /// before ownership is recorded. Equip and Equipped paints skip payment. The paint is then
        /// applied with the flag true and the save is awaited; after a purchase, the claim menu is
        /// shown.
        /// </summary>
        public override async Task<bool> OnItemButtonPressed(ItemButton itemButton)
        {
            if (await base.OnItemButtonPressed(itemButton) == true)
            {
                if (itemButton?.ItemButtonData is not VehiclePaintItemDataElement vehiclePaintItemDataElement ||
                    vehiclePaintItemDataElement.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Locked)
                {
                    return false;
                }

                var playerSaveModule = Drasario.Game.Save.SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
                bool paintBought = false;
                if (vehiclePaintItemDataElement.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
                {
                    // The affordability check runs before the dialog, so the dialog is shown only
                    // for paints that pass it.
                    if (GCU3CurrencyHelper.CanBuy(vehiclePaintItemDataElement.Prices) == false)
                    {
                        return false;
                    }

                    bool confirmBuy = await ShowConfirmDialog(itemButton);

                    if (confirmBuy == false)
                    {
                        return false;
                    }

                    GCU3WalletSaveData walletData = playerSaveModule.PlayerSaveData.Wallet;
                    // When TryBuyItem fails, nothing is recorded and the paint is not applied.
                    if (GCU3CurrencyHelper.TryBuyItem(walletData.Currencies, vehiclePaintItemDataElement.Prices,
                            out List<GCU3Currency> currencyUsed) == false)
                    {
                        return false;
                    }

                    foreach (GCU3Currency currency in currencyUsed)
                    {
                        // paintBought becomes true only if TryBuyItem returned at least one
                        // currency entry. With an empty list, ownership is still recorded, but no
                        // claim menu or purchase animation follows.
                        paintBought = true;

                        // Each returned entry is written to the wallet under its currency type
                        // with its Credits value.
                        walletData.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
                    }

                    // Constructor paints go to the global list that HasPaint reads. All other
                    // types go to the per-vehicle list keyed by model id, which matches the two
                    // ownership lookups in GetVehiclePaintDescriptionsByZone.
                    if (vehiclePaintItemDataElement.PaletteType ==
                        TypedPalettes.PaletteType.Constructor)
                    {
                        playerSaveModule.PlayerSaveData.OwnedCosmetics.AddPaintId(vehiclePaintItemDataElement.PaintPalette
                            .UniqueId);
                    }
                    else
                    {
                        playerSaveModule.PlayerSaveData.OwnedCosmetics
                            .AddCommonPaintIdForVehicle(DockedActor.VehicleModel.UniqueId,
                                vehiclePaintItemDataElement.PaintPalette.UniqueId);
                    }
                }

                SelectedZone = vehiclePaintItemDataElement.PaintPalette.GetMainZone();

                VehicleActorCustomizationModule vehicleActorCustomizationModule =
                    DockedActor.CustomizationModule as VehicleActorCustomizationModule;
                vehicleActorCustomizationModule.SwitchPaint(vehiclePaintItemDataElement.PaintPalette, true);
                GraphicAnimator?.SetTrigger("EquipPart");

                // The save is awaited after the paint is applied and before the claim menu is
                // shown.
                await playerSaveModule.TrySave();

                if (paintBought)
                {
                    var gamemode = GameModeManager.Instance;
                    if (gamemode.CurrentGameMode.TryGetFirstModuleOfType(
                            out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
                    {
                        string paintName = vehiclePaintItemDataElement.PaintPalette.GetLocalizedName();
                        // Paints without a localized name still produce a claim message, using
                        // fixed text instead of the name.
                        if (!paintName.IsNullOrWhiteSpace())
                        {
                            performanceShopMenuContainerModule.PrefabInstance.ItemClaimMenu.Show(paintName);
                        }
                        else
                        {
                            performanceShopMenuContainerModule.PrefabInstance.ItemClaimMenu.Show(
                                "THIS PAINT HAS NO LOCALIZED NAME.");
                        }
                    }

                    itemButton?.PlayPurchaseAnimation();
                }

                return true;
            }

            return false;
        }
        #endregion

        #endregion

        /// <summary>
        /// Unlike the SelectedZone setter, this writes the field directly and always raises the
        /// event with null, even when no zone was selected.
        /// </summary>
        public override void CancelPartFocusingView()
        {
            base.CancelPartFocusingView();
            _selectedZone = null;
            _selectedZoneChangedEvent?.Invoke(null);
        }

        #region Close Menu Methods

        /// <summary>
        /// For BuildingWorkshopSelectionMode, the close-up data is filled only while no zone is
        /// selected. With a zone selected the data is left as it came in and the base is not
        /// called. Every other mode is passed to the base.
        /// </summary>
        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
            if (selectionData.SelectionMode is BuildingWorkshopSelectionMode)
            {
                if (_selectedZone == null)
                {
                    selectionData.SelectedTargetTransform = DockedActor.transform;
                    selectionData.StatisticsUIActor = DockedActor;
                    selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
                    selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.Show;
                    selectionData.UnmergeActor = true;

                    // The back action during this selection is routed to OnSelectionBack.
                    selectionData.HandleBackFunction = OnSelectionBack;

                    selectionData.CameraPolicy = SelectionCameraPolicy.CloseUp;
                    selectionData.CloseUpWantedAt = CloseUpWantedAt;
                    selectionData.ActivateCloseUp = true;

                    selectionData.NavigationPolicy = SelectionNavigationPolicy.Back_OutsideSelfCar;
                    selectionData.BuildingPrintNeeded = false;
                    selectionData.IncompatibleVehiclePolicy = IncompatibleVehiclePolicy.None;
                }
            }
            else
            {
                base.SelectionModeActivated(ref selectionData);
            }
        }

        #endregion

        /// <summary>
        /// After the base reset, each saved paint that the vehicle description can find is applied
        /// again with the flag true. Saved ids that are not found are skipped without logging.
        /// </summary>
        public override async Task ResetVehicleCustomization()
        {
            await base.ResetVehicleCustomization();

            var vehicleCustomization = DockedActor.CustomizationModule as VehicleActorCustomizationModule;
            foreach (VehiclePaintSaveData vehiclePaintSaveData in DockedActor.SaveData.PaintsData)
            {
                var vehiclePaintPalette =
                    DockedActor.VehicleModel.VehicleDescription.FindPaint(vehiclePaintSaveData
                        .AppliedPaintUniqueID);

                if (vehiclePaintPalette is not null)
                {
                    vehicleCustomization.SwitchPaint(vehiclePaintPalette, true);
                }
            }
        }

        /// <summary>
        /// Back handler that SelectionModeActivated installs; it returns false unconditionally.
        /// </summary>
        private bool OnSelectionBack()
        {
            return false;
        }

        #endregion
    }
}
