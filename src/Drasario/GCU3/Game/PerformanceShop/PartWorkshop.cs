/*
 * Lists, previews and installs vehicle parts on the vehicle docked in a performance shop workshop.
 * CreateScrollableItemsData first caches the shop game mode data and the per-country availability
 * table, then builds one page per allowed part type by calling GetVehiclePartsFromPartType, which
 * groups the parts and gives each one a lock status; the prices on each page are adjusted by
 * passive modifiers. Previewing an item swaps the part on the actor and refreshes its statistics,
 * while pressing an item may first charge the wallet and record ownership, then switches parts,
 * stores the new PI and saves the player module. Both paths build the full part list from the
 * saved equipped parts through GetReplacedVehiclePartFromCurrentPartsEquipped.
 * GetVehiclePartsFromPartType reads the two cached fields, so it only works after a listing pass
 * has set them.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.Game.Actor;
using Drasario.Game.Save;
using Drasario.GCU3.Currency;
using Drasario.GCU3.Game.Engineers;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.StoreCommon;
using Drasario.StoreContent;
using Drasario.TrackCommon;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Drasario.GCU3.GameModes.Modules.RaceSelectionData;
using Drasario.GCU3.GameModes.PerformanceShop;
using Drasario.GCU3.UI;
using Drasario.GCU3.UI.PerformanceShop;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Vehicle.Configuration;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Workshop building that adds part selection to the base workshop behaviour, driving item
    /// lists, previews, purchases and selection camera data for the docked vehicle.
    /// </summary>
    public sealed class PartWorkshop : BuildingWorkshop
    {
        #region Serialized fields
        /// <summary>
        /// Part types the workshop offers. Each one becomes a page in CreateScrollableItemsData if
        /// it is allowed and yields more than one part.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private List<UniqueId> _installablePartTypesUID = new List<UniqueId>();
        /// <summary>
        /// Types in this list are skipped when listing unless the passives module reports them
        /// unlocked. Types absent from it are never filtered out by this check.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private List<UniqueId> _lockedPartTypesUID = new List<UniqueId>();
        [SerializeField]
        [HideInInspector]
        private RoadType _installedRoadType;
        [SerializeField]
        [HideInInspector]
        private string _partInstallationUIBundlePath = "GUI/Prefabs/PerformanceShop/";
        [SerializeField]
        [HideInInspector]
        private string _fixPartCameraName = "";
        [SerializeField]
        [HideInInspector]
        private float _delayForLeavingCloseUpOnInstall = 0.5f;
        [SerializeField]
        [HideInInspector]
        private bool _offerMaintenanceOnBrandNewPart;
        /// <summary>
        /// Passed unchanged into every VehiclePartItemDataElement this workshop creates.
        /// </summary>
        [SerializeField]
        private VehiclePartItemDataElementInfos _infos;
        #endregion Serialized fields

        #region Private and protected fields
        /// <summary>
        /// Part type of the last previewed item, or null when no type is focused.
        /// SelectionModeActivated only fills camera data while this is null.
        /// </summary>
        private VehiclePartTypeDescription _selectedType;
        private VehiclePartTypeSubPartSlot _selectedSubSlot;
        /// <summary>
        /// Work zones found under the docked actor, inactive ones included. Null while no actor is
        /// docked.
        /// </summary>
        private VehicleWorkZone[] _dockedActorZones;
        /// <summary>
        /// Re-entry guard for OnItemButtonPressed. Every return path after it is set clears it
        /// again, so a second press during the awaited purchase and switch is ignored.
        /// </summary>
        private bool _isSwitchingPart;
        /// <summary>
        /// Set in CreateScrollableItemsData and read in GetVehiclePartsFromPartType for the country
        /// id. It stays null until a listing pass has run.
        /// </summary>
        private PerformanceShopGameModeData _performanceShopGameModeData;
        /// <summary>
        /// Set together with _performanceShopGameModeData and used to check whether a part level
        /// can be bought in the current country.
        /// </summary>
        private PartAvailablePerCountry _partAvailablePerCountry;
        /// <summary>
        /// Released through IPreventer.Delete in OnDestroy and then nulled.
        /// </summary>
        private Preventer<object> _allowBackToPartSelectionPreventer = new Preventer<object>();
        #endregion Private and protected fields

        #region Actions
        /// <summary>
        /// Backing delegate for SelectedTypeChanged. Besides the SelectedType setter,
        /// CancelPartFocusingView also raises it with null, and OnDestroy drops every subscriber.
        /// </summary>
        private Action<VehiclePartTypeDescription> _selectedTypeChangedEvent;
        public event Action<VehiclePartTypeDescription> SelectedTypeChanged
        {
            add
            {
                _selectedTypeChangedEvent += value;
            }
            remove
            {
                _selectedTypeChangedEvent -= value;
            }
        }
        #endregion Actions

        #region Properties
        [HideInInspector]
        public override bool VehicleLocked => base.VehicleLocked;
        [HideInInspector]
        public List<UniqueId> InstallablePartTypesUID => _installablePartTypesUID;
        public RoadType InstalledRoadType
        {
            get => _installedRoadType;
            set => _installedRoadType = value;
        }
        public string PartInstallationUIBundlePath
        {
            get => _partInstallationUIBundlePath;
            set => _partInstallationUIBundlePath = value;
        }
        public string FixPartCameraName
        {
            get => _fixPartCameraName;
            set => _fixPartCameraName = value;
        }
        public float DelayForLeavingCloseUpOnInstall
        {
            get => _delayForLeavingCloseUpOnInstall;
            set => _delayForLeavingCloseUpOnInstall = value;
        }
        public bool OfferMaintenanceOnBrandNewPart
        {
            get => _offerMaintenanceOnBrandNewPart;
            set => _offerMaintenanceOnBrandNewPart = value;
        }
        [HideInInspector]
        public VehiclePartTypeDescription SelectedType
        {
            get => _selectedType;

            // Raises the event only when the reference changes. Previewing two parts of the same
            // type in a row therefore notifies listeners once, and setting null twice notifies
            // only the first time.
            private set
            {
                if (value != _selectedType)
                {
                    _selectedType = value;
                    _selectedTypeChangedEvent?.Invoke(_selectedType);
                }
            }
        }
        [HideInInspector]
        public VehiclePartTypeSubPartSlot SelectedSubSlot => _selectedSubSlot;
        [HideInInspector]
        private VehicleWorkZone[] DockedActorZones => _dockedActorZones;
        [HideInInspector]
        public Preventer<object> AllowBackToPartSelectionPreventer => _allowBackToPartSelectionPreventer;
        #endregion Properties

        #region Private and protected methods

        /// <summary>
        /// Linear scan using UniqueId equality. An empty collection returns false, and the cost
        /// grows with the size of the owned or crafted list on every call.
        /// </summary>
        private bool HasPart(IReadOnlyCollection<UniqueId> partCollection, UniqueId partId)
        {
            foreach (UniqueId part in partCollection)
            {
                if (partId == part)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts every installable part of one type into its parts group and gives it a lock
        /// status. Item1 maps group to part to WorkshopInfos; Item2 lists those same groups in
        /// sorted order and drives page layout. A part is left out when the actor has no part of
        /// its type, when it is locked by DLC, or when it is a performance part whose level is
        /// unavailable in this country. Dictionary.Add throws if the same part shows up twice in
        /// one group.
        /// </summary>
        private async Task<Tuple<Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>>, List<VehiclePartsGroup>>> GetVehiclePartsFromPartType(UniqueId partTypeUniqueId)
        {
            VehiclePartTypeCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            GCU3PlayerSaveModule gcu3PlayerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            VehiclePartsGroupData vehiclePartGroupData = DatabaseManager.Instance.GetScriptableObject<VehiclePartsGroupData>();

            // The result of TryGetService is not checked here. Whatever it gives through the out
            // value is passed straight to the DLC lock check for each part.
            StoreSingleton.Instance.TryGetService(out IContentStoreService contentStoreService);

            List<VehiclePart> installableVehicleParts = new List<VehiclePart>();
            List<VehiclePartsGroup> vehiclePartGroup = new List<VehiclePartsGroup>();
            Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>> vehiclePartsDictionary = new Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>>();
            DockedActor.VehicleModel.RetrieveInstallableParts(partTypeUniqueId, ref installableVehicleParts);
            foreach (VehiclePart installableVehiclePart in installableVehicleParts)
            {
                vehiclePartGroupData.TryGetVehiclePartsGroupForVehiclePart(installableVehiclePart.UniqueId, installableVehiclePart.PartTypeId, out VehiclePartsGroup vehiclePartsGroup);
                VehiclePartTypeDescription partDescription = vehicleCatalog.GetDescription(installableVehiclePart.PartTypeId);
                WorkshopInfos workshopInfos = new WorkshopInfos();
                // A type missing from the actor's parts module produces a warning, and its parts
                // never reach the list.
                if (!DockedActor.PartsModule.PartsByType.TryGetValue(partDescription, out VehicleActorPart vehicleActorPart))
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.PerformanceShop>($"{GetType().Name}", $"Part type {partDescription} not found in actor {DockedActor}.");
                    continue;
                }

                // Awaited once per part in order, so the list is ready only after every DLC check
                // has finished.
                bool isConsumableAndNotOwned = await DLCVehicleHelper.IsPartLockedByDLC(installableVehiclePart.UniqueId, DockedActor.VehicleModel.VehicleDescription, contentStoreService);

                if (isConsumableAndNotOwned)
                {
                    continue;
                }

                // Groups are registered on first use, so a group whose parts were all skipped gets
                // no entry. The list keeps first-seen order until it is sorted below.
                if (!vehiclePartsDictionary.ContainsKey(vehiclePartsGroup))
                {
                    vehiclePartsDictionary.Add(vehiclePartsGroup, new Dictionary<VehiclePart, WorkshopInfos>());
                    vehiclePartGroup.Add(vehiclePartsGroup);
                }

                // The cap comes from the workshop's current rank. The check below treats a
                // MaxPartLevel of -1 as no cap.
                int currentRank = BuildingSaveData.Rank;
                int maxPartLevel = ProfileBlueprint.RanksArray[currentRank].MaxPartLevel;

                // Checks run in priority order: the part currently on the actor is Equipped; a
                // performance part (dynamic influences) in the crafted list or a cosmetic part in
                // the owned list is Equip. Any other performance part depends on country and rank,
                // and any other cosmetic part is Buyable.
                if (installableVehiclePart == vehicleActorPart.VehiclePart)
                {
                    workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Equipped;
                    vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                }

                else if (partDescription.HasDynamicInfluences && HasPart(gcu3PlayerSaveModule.PlayerSaveData.CraftedParts.CraftedParts, installableVehiclePart.UniqueId))
                {
                    workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Equip;
                    vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                }

                else if (!partDescription.HasDynamicInfluences && HasPart(gcu3PlayerSaveModule.PlayerSaveData.OwnedCosmetics.PartsList, installableVehiclePart.UniqueId))
                {
                    workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Equip;
                    vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                }

                else if (partDescription.HasDynamicInfluences)
                {
                    // If the country check fails, this branch has no else, so the part is dropped
                    // rather than shown as Locked.
                    if (_partAvailablePerCountry.IsPartTypeLevelAvailableInThisCountry(_performanceShopGameModeData.CountryId, installableVehiclePart.PartTypeId, installableVehiclePart.Level, out int workshopProgressionLevelNeeded, out _))
                    {
                        // Example: with a cap of 3, a part that needs level 2 is Buyable, while
                        // one that needs level 5 is Locked with RequiredWorkshopLevel 5 so the UI
                        // can show the needed level.
                        if (maxPartLevel == -1 || maxPartLevel >= workshopProgressionLevelNeeded)
                        {
                            workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Buyable;
                            vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                        }
                        else
                        {
                            workshopInfos.RequiredWorkshopLevel = workshopProgressionLevelNeeded;
                            workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Locked;
                            vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                        }
                    }
                }
                else
                {
                    // Unowned cosmetic parts skip the country and rank checks.
                    workshopInfos.VehiclePartLockStatus = VehiclePartItemDataElement.VehiclePartLockStatus.Buyable;
                    vehiclePartsDictionary[vehiclePartsGroup].Add(installableVehiclePart, workshopInfos);
                }
            }

            // Reorders the groups. The dictionary is left as built, and pages iterate groups
            // through this list.
            vehiclePartGroup = vehiclePartGroupData.SortVehiclePartsGroup(vehiclePartGroup);

            return new Tuple<Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>>, List<VehiclePartsGroup>>(vehiclePartsDictionary, vehiclePartGroup);
        }

        /// <summary>
        /// Extends the base item data with one page per allowed part type. This needs the current
        /// game mode to be a PerformanceShopGameMode, because the cast result is dereferenced right
        /// away. It also caches the fields that GetVehiclePartsFromPartType relies on.
        /// </summary>
        public async override Task<ScrollableItemsData> CreateScrollableItemsData()
        {
            ScrollableItemsData scrollableItemsData = await base.CreateScrollableItemsData();

            VehiclePartTypeCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();

            ItemPricesData itemPricesData = DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();

            _performanceShopGameModeData = (GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode).ShopData;

            _partAvailablePerCountry = DatabaseManager.Instance.GetScriptableObject<PartAvailablePerCountry>();

            // Without the passives module neither the unlock check nor the price modifiers can be
            // computed, so the method returns null and the base data is discarded.
            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PassivesGamemodeModule passivesGamemodeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>("There is no [PassivesGamemodeModule] in this gamemode !");
                return null;
            }

            foreach (UniqueId partTypeUniqueId in _installablePartTypesUID)
            {
                // A type is listed when it is not in the locked list, or when it is listed as
                // locked but already unlocked by passives.
                if (!_lockedPartTypesUID.Contains(partTypeUniqueId) || passivesGamemodeModule.IsTargetUnlocked(partTypeUniqueId))
                {
                    var getVehiclePartsFromPartTypeTuple = await GetVehiclePartsFromPartType(partTypeUniqueId);
                    Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>> vehiclePartsDictionary = getVehiclePartsFromPartTypeTuple.Item1;
                    List<VehiclePartsGroup> vehiclePartGroup = getVehiclePartsFromPartTypeTuple.Item2;

                    // A page is added only for more than one part. A type with a single entry,
                    // such as just the equipped part, gets no page.
                    if (HasVehiclePartsDictionaryMoreThanIntElement(vehiclePartsDictionary, 1))
                    {
                        VehiclePartTypeDescription partDescription = vehicleCatalog.GetDescription(partTypeUniqueId);
                        LocalizedTitlePageData localizedTitlePageData = null;
                        // Falls back to an empty title key with an error log, so the page is still
                        // created.
                        if (partDescription.PlayerInteractions != null)
                        {
                            string localizedName = partDescription.PlayerInteractions.LocalizedNameKey;
                            localizedTitlePageData = new LocalizedTitlePageData(in localizedName);
                        }
                        else
                        {
                            IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"{GetType().Name}", $"No PlayerInteractions in {partDescription} to get a localized name key from.");
                            localizedTitlePageData = new LocalizedTitlePageData(string.Empty);
                        }
                        ScrollableItemsDataPage page = new ScrollableItemsDataPage(localizedTitlePageData);
                        scrollableItemsData.AddPage(in page);

                        foreach (VehiclePartsGroup vehiclePart in vehiclePartGroup)
                        {
                            // Group separators appear only when the type's parts span at least two
                            // groups.
                            if (vehiclePartGroup.Count > 1)
                            {
                                page.AddElement(new SeparatorDataElement(vehiclePart.LocalizedString.Identifier, true));
                            }

                            foreach (KeyValuePair<VehiclePart, WorkshopInfos> vehiclePartWithInfos in vehiclePartsDictionary[vehiclePart])
                            {
                                VehiclePart vehiclePartData = vehiclePartWithInfos.Key;
                                WorkshopInfos workshopInfos = vehiclePartWithInfos.Value;

                                // Performance prices are tried first, then cosmetic ones. The same
                                // out variable is reused, so whichever lookup succeeds supplies
                                // the price.
                                if (itemPricesData.TryGetPerformancePartData(vehiclePartData.UniqueId, out VehicleItemCurrencyData vehicleItemCurrencyData) || itemPricesData.TryGetCosmeticPartData(vehiclePartData.UniqueId, out vehicleItemCurrencyData))
                                {
                                    List<GCU3Currency> currency = new List<GCU3Currency>();
                                    foreach (GCU3Currency gcu3Currency in vehicleItemCurrencyData.VehicleItemPrice)
                                    {
                                        ModifierVehiclePartPrice.VehiclePartPriceModifierParameters vehiclePartPriceModifierParameters = new ModifierVehiclePartPrice.VehiclePartPriceModifierParameters(vehiclePartData.PartTypeId, gcu3Currency.CurrencyTypeId, vehiclePartData.Level);
                                        // The modifier is computed per currency from the part
                                        // type, currency type and part level.
                                        int moneyModifier = passivesGamemodeModule.GetValueModifierToApply(gcu3Currency.Credits, vehiclePartPriceModifierParameters);

                                        // Prevent the final price to be negative
                                        if (gcu3Currency.Credits + moneyModifier < 0)
                                        {
                                            moneyModifier = -gcu3Currency.Credits;
                                        }

                                        currency.Add(new GCU3Currency(gcu3Currency.Credits + moneyModifier, gcu3Currency.CurrencyTypeId));
                                    }

                                    // A Buyable part whose adjusted prices are all free is shown
                                    // as Equip, so pressing it installs it without a purchase.
                                    // Every other status is passed through unchanged.
                                    if (workshopInfos.VehiclePartLockStatus != VehiclePartItemDataElement.VehiclePartLockStatus.Equipped)
                                    {
                                        if (workshopInfos.VehiclePartLockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
                                        {
                                            if (GCU3Currency.IsFree(currency))
                                            {
                                                page.AddElement(new VehiclePartItemDataElement(in vehiclePartData, VehiclePartItemDataElement.VehiclePartLockStatus.Equip, currency, in _infos, workshopInfos.RequiredWorkshopLevel));
                                                continue;
                                            }
                                        }
                                    }
                                    page.AddElement(new VehiclePartItemDataElement(in vehiclePartData, in workshopInfos.VehiclePartLockStatus, currency, in _infos, workshopInfos.RequiredWorkshopLevel));
                                }
                                else
                                {
                                    // A part with no price entry is still listed, with an empty
                                    // price list, after logging the error.
                                    IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"{GetType().Name}", $"No currency found for part {vehiclePartData.Name}.");
                                    page.AddElement(new VehiclePartItemDataElement(in vehiclePartData, in workshopInfos.VehiclePartLockStatus, new List<GCU3Currency>(), in _infos, workshopInfos.RequiredWorkshopLevel));
                                }
                            }
                        }
                    }
                }
            }
            return scrollableItemsData;
        }

        #region Preview and Submit
        /// <summary>
        /// Shows a part on the docked actor without paying or recording ownership. SelectedType is
        /// updated before the null check, so a button without part data clears the selection and
        /// raises the event with null. It then returns false.
        /// </summary>
        public async override Task<bool> OnItemButtonPreviewed(ItemButton itemButton)
        {
            await base.OnItemButtonPreviewed(itemButton);

            VehiclePartTypeDescription selectedType = null;
            VehiclePartItemDataElement vehicleData = itemButton?.ItemButtonData as VehiclePartItemDataElement;
            if (vehicleData != null && vehicleData.VehiclePart != null)
            {
                selectedType = vehicleData.VehiclePart.PartCollection.PartTypeDescription;
            }
            SelectedType = selectedType;

            if (vehicleData == null)
            {
                return false;
            }

            List<VehiclePart> vehiclePartsToReplace = new List<VehiclePart>() { vehicleData.VehiclePart };
            // A part element without a part leaves an empty list, so the actor is switched to its
            // saved equipped parts unchanged.
            _ = vehiclePartsToReplace.RemoveAll((VehiclePart vehiclePart) => vehiclePart == null);

            List<VehiclePart> vehicleParts = GetReplacedVehiclePartFromCurrentPartsEquipped(vehiclePartsToReplace);
            // Passes false as the second argument here, while a press and a reset pass true.
            await ((VehicleActorPartsModule)DockedActor.PartsModule).SwitchPartsAsync(vehicleParts, false);
            await DockedActor.InitializeStatistics();

            return true;
        }

        /// <summary>
        /// Tells listeners that no type is focused but leaves _selectedType as it is, so
        /// SelectedType still returns the last previewed type.
        /// </summary>
        public override void CancelPartFocusingView()
        {
            base.CancelPartFocusingView();
            _selectedTypeChangedEvent?.Invoke(null);
        }

        /// <summary>
        /// Builds the full part list to apply. It starts from the saved equipped parts, replaces
        /// the first entry with the same PartTypeId, and appends parts with no match. Example:
        /// equipped [engineA, tireA] and replacements [tireB, spoilerX] give [engineA, tireB,
        /// spoilerX].
        /// </summary>
        private List<VehiclePart> GetReplacedVehiclePartFromCurrentPartsEquipped(List<VehiclePart> partsToReplace)
        {
            List<VehiclePart> currentPartsEquiped = GetCurrentEquippedVehicleParts();

            List<VehiclePart> missingParts = new List<VehiclePart>();

            List<VehiclePart> newCurrentPartsEquiped = new List<VehiclePart>(currentPartsEquiped);

            foreach (VehiclePart partToReplace in partsToReplace)
            {
                if (partToReplace == null)
                {
                    IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>($"{GetType().Name}", "Attempting to replace parts with null value");
                    continue;
                }

                bool found = false;
                // Matching runs against the unmodified equipped list, so two replacements of the
                // same type both land on the same index and the later one wins.
                for (int i = 0; i < currentPartsEquiped.Count; ++i)
                {
                    if (currentPartsEquiped[i].PartTypeId == partToReplace.PartTypeId)
                    {
                        found = true;
                        newCurrentPartsEquiped[i] = partToReplace;
                        break;
                    }
                }

                if (!found)
                {
                    missingParts.Add(partToReplace);
                }
            }
            newCurrentPartsEquiped.AddRange(missingParts);

            return newCurrentPartsEquiped;
        }

        /// <summary>
        /// Installs the pressed part, buying it first when its status is Buyable. Equip items skip
        /// the purchase and go straight to the switch. It returns true only when the switch
        /// completed and the building is still selected.
        /// </summary>
        public async override Task<bool> OnItemButtonPressed(ItemButton itemButton)
        {
            if (_isSwitchingPart)
            {
                return false;
            }

            _isSwitchingPart = true;

            _ = await base.OnItemButtonPressed(itemButton);

            IDataElement genericElement = itemButton.ItemButtonData;
            VehiclePartItemDataElement vehicleData = genericElement as VehiclePartItemDataElement;
            // Undefined and already Equipped items do nothing and release the guard.
            if (vehicleData == null || vehicleData.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Undefined || vehicleData.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Equipped)
            {
                _isSwitchingPart = false;
                return false;
            }

            GCU3PlayerSaveModule gCU3PlayerSaveModule = SaveStrategy.Instance.GetModule<GCU3PlayerSaveModule>();
            VehiclePartTypeCatalog vehicleCatalog = DatabaseManager.Instance.GetCatalog<VehiclePartTypeCatalog>();
            VehiclePartTypeDescription partDescription = vehicleCatalog.Data.GetDescription(vehicleData.VehiclePart.PartTypeId);
            bool hasWalletChanged = false;

            if (vehicleData.LockStatus == VehiclePartItemDataElement.VehiclePartLockStatus.Buyable)
            {
                // The affordability check runs before the dialog, so the player is not asked to
                // confirm a purchase they cannot pay for.
                if (!GCU3CurrencyHelper.CanBuy(vehicleData.Prices))
                {
                    _isSwitchingPart = false;
                    return false;
                }

                bool confirmApplyPartDialog = await ShowConfirmDialog(itemButton);

                if (!confirmApplyPartDialog)
                {
                    _isSwitchingPart = false;
                    return false;
                }

                // The purchase is attempted again after confirmation. Failure leaves the wallet
                // and ownership untouched.
                if (!GCU3CurrencyHelper.TryBuyItem(gCU3PlayerSaveModule.PlayerSaveData.Wallet.Currencies, vehicleData.Prices, out List<GCU3Currency> gcu3Currency))
                {
                    _isSwitchingPart = false;
                    return false;
                }

                GCU3WalletSaveData gcu3WalletSaveData = gCU3PlayerSaveModule.PlayerSaveData.Wallet;

                // Writes each currency amount returned by TryBuyItem into the wallet. The claim UI
                // below is shown only if at least one currency came back.
                foreach (GCU3Currency currency in gcu3Currency)
                {
                    hasWalletChanged = true;
                    gcu3WalletSaveData.SetCurrencyToWallet(currency.CurrencyTypeId, currency.Credits);
                }

                // Ownership is recorded in the same two lists that GetVehiclePartsFromPartType
                // checks, so the next listing shows the part as Equip.
                if (partDescription.HasDynamicInfluences)
                {
                    gCU3PlayerSaveModule.PlayerSaveData.CraftedParts.AddCraftedPartId(vehicleData.VehiclePart.UniqueId);
                }
                else
                {
                    gCU3PlayerSaveModule.PlayerSaveData.OwnedCosmetics.AddCosmeticPartId(vehicleData.VehiclePart.UniqueId);
                }
            }

            VehicleActorPartsModule vehicleActorPartsModule = (VehicleActorPartsModule)DockedActor.PartsModule;

            List<VehiclePart> vehiclePartsToReplace = GetReplacedVehiclePartFromCurrentPartsEquipped(new List<VehiclePart>() { vehicleData.VehiclePart });
            // Statistics are reinitialised after the switch, and the PI is copied from the latest
            // statistics afterwards, so the saved PI matches the new part set.
            await vehicleActorPartsModule.SwitchPartsAsync(vehiclePartsToReplace, true);

            await DockedActor.InitializeStatistics();

            GCU3VehicleSaveData vehicleActorGCU3SaveData = DockedActor.GetVehicleSaveData() as GCU3VehicleSaveData;
            vehicleActorGCU3SaveData.PI = DockedActor.StatisticsModule.LatestData.Ip;

            // Saves the player module after the wallet, ownership and PI updates. The result is
            // ignored.
            _ = await ((IRuntimeSaveModule)gCU3PlayerSaveModule).TrySave();

            // If selection was lost during the awaits, the purchase and save have still happened,
            // but the animation and claim menu are skipped and false is returned.
            if (!Selected)
            {
                _isSwitchingPart = false;
                return false;
            }
            GraphicAnimator?.SetTrigger("EquipPart");

            _isSwitchingPart = false;

            // The claim menu and purchase animation appear only when money was spent, not for free
            // or already-owned parts.
            if (hasWalletChanged)
            {
                if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out PerformanceShopMenuContainerModule performanceShopMenuContainerModule))
                {
                    performanceShopMenuContainerModule.PrefabInstance.ItemClaimMenu.Show(vehicleData.TitleText);
                }

                itemButton?.PlayPurchaseAnimation();
            }
            return true;
        }

        /// <summary>
        /// Reapplies the saved equipped parts, undoing any preview, and refreshes statistics to
        /// match.
        /// </summary>
        public override async Task ResetVehicleCustomization()
        {
            await base.ResetVehicleCustomization();

            VehicleActorPartsModule actorPartsModule = (VehicleActorPartsModule)DockedActor.PartsModule;
            await actorPartsModule.SwitchPartsAsync(GetCurrentEquippedVehicleParts(), true);
            await DockedActor.InitializeStatistics();
        }

        /// <summary>
        /// Rebuilds the equipped list from the docked actor's save data, not from the parts on the
        /// actor, so previews do not affect it. Saved IDs that the vehicle description cannot
        /// resolve are left out.
        /// </summary>
        private List<VehiclePart> GetCurrentEquippedVehicleParts()
        {
            List<VehiclePart> equippedList = new List<VehiclePart>();

            VehiclePart vehiclePartFound = null;
            foreach (VehiclePartSaveData vehiclePartSaveData in DockedActor.SaveData.PartsData)
            {
                if (DockedActor.VehicleModel.VehicleDescription.TryGetPart(vehiclePartSaveData.CurrentPartUniqueID, out vehiclePartFound, false))
                {
                    equippedList.Add(vehiclePartFound);
                }
            }
            return equippedList;
        }

        #endregion Preview and Submit

        #region Filter Overrides
        /// <summary>
        /// Reads the installation filters from the owning shop's data.
        /// </summary>
        public List<PartsInstallationFilter> RetrieveInstallationFilters()
        {
            return IBuilding.Shop.ShopData.RetrieveFilters<PartsInstallationFilter>();
        }
        #endregion Filter Overrides

        #region Base Overrides
        /// <summary>
        /// The preventer is deleted once and then nulled, so the null check stops a second delete.
        /// The cached references and subscribers are dropped with it.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            if (_allowBackToPartSelectionPreventer != null)
            {
                ((IPreventer<object>)_allowBackToPartSelectionPreventer).Delete();
                _allowBackToPartSelectionPreventer = null;
            }

            _selectedType = null;
            _selectedSubSlot = null;
            _dockedActorZones = null;
            _selectedTypeChangedEvent = null;
            _performanceShopGameModeData = null;
            _partAvailablePerCountry = null;
        }

        /// <summary>
        /// Rebuilds the work zone cache whenever the docked actor changes; the true argument
        /// includes inactive children. With no actor the cache becomes null.
        /// </summary>
        protected override void OnDockedActorChanged(IActor previouslyDockedActor)
        {
            base.OnDockedActorChanged(previouslyDockedActor);
            if (DockedActor != null)
            {
                _dockedActorZones = DockedActor.GetComponentsInChildren<VehicleWorkZone>(true);
                return;
            }
            _dockedActorZones = null;
        }

        /// <summary>
        /// Passes the engineer status to each cached work zone as well. If no actor is docked, only
        /// the base handles it.
        /// </summary>
        protected override void ChangeEngineerSpotsState(EngineerPOIStatus newStatus)
        {
            base.ChangeEngineerSpotsState(newStatus);

            if (DockedActorZones != null)
            {
                for (int i = 0; i < DockedActorZones.Length; ++i)
                {
                    DockedActorZones[i].SetValidState(newStatus);
                }
            }
        }

        /// <summary>
        /// Tells if this building build has parts in it, this function lets the parent
        /// building know if he can upgrade the docked <see cref="IActor"/>
        /// </summary>
        public override bool CanDockedVehicleBeUpgraded()
        {
            return HasInstallableParts();
        }

        /// <summary>
        /// The workshop picks its own mode only when the building is functioning and the shop
        /// allows vehicle modification. Installable parts lead to the workshop close-up, otherwise
        /// the cosmetic close-up is used. Every other case falls back to the base.
        /// </summary>
        public override BuildingSelectionMode GetBestSelectionMode()
        {
            if (ProfilePhase == BuildingPhase.Functionning)
            {
                if (IBuilding.Shop.HasPermissions(PermissionFlags.PimpVehicles))
                {
                    if (HasInstallableParts())
                    {
                        return BuildingWorkshopSelectionMode.WorkshopCloseUp;
                    }
                    else
                    {
                        return BuildingCarDock.BuildingCarDockSelectionMode.CosmeticCloseUp;
                    }
                }
            }
            return base.GetBestSelectionMode();
        }

        /// <summary>
        /// For the workshop mode this sets close-up camera, actor and back-handling data only while
        /// no part type is selected. With a type selected the data is left as passed, and base is
        /// not called. Other modes go to base.
        /// </summary>
        protected override void SelectionModeActivated(ref SelectedSequenceData selectionData)
        {
            if (selectionData.SelectionMode is BuildingWorkshopSelectionMode)
            {
                if (_selectedType == null)
                {
                    selectionData.SelectedTargetTransform = DockedActor.transform;
                    selectionData.StatisticsUIActor = DockedActor;
                    selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
                    selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.Show;
                    selectionData.UnmergeActor = true;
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

        /// <summary>
        /// Undoes the workshop-specific selection data. In every mode it then clears the selected
        /// type and sub-slot directly, bypassing the SelectedType setter, so SelectedTypeChanged is
        /// not raised here.
        /// </summary>
        protected override void SelectionModeDeactivated(ref SelectedSequenceData selectionData)
        {
            if (selectionData.SelectionMode is BuildingWorkshopSelectionMode)
            {
                selectionData.StatisticsUIActor = null;
                selectionData.StatisticsPolicy = SelectionStatisticsPolicy.None;
                selectionData.NameAndBrandPolicy = SelectionNameAndBrandPolicy.None;
                selectionData.UnmergeActor = false;
                selectionData.HandleBackFunction = null;
                selectionData.ActivateCloseUp = false;
            }
            else
            {
                base.SelectionModeDeactivated(ref selectionData);
            }
            _selectedType = null;
            _selectedSubSlot = null;
        }

        #endregion Base Overrides

        #region Helper

        /// <summary>
        /// Check if the dictionary holds more non-null <see cref="VehiclePart"/> entries than a given count
        /// </summary>
        /// <param name="vehiclePartsDictionary">The <see cref="Dictionary{TKey, TValue}"/> where the key is a <see cref="VehiclePartsGroup"/>
        /// and the value a <see cref="Dictionary{TKey, TValue}"/> where the key is a 
        /// <see cref="VehiclePart"/> and the value a <see cref="WorkshopInfos"/></param>
        /// <param name="count">The count to compare</param>
        /// <returns>Returns true if the dictionary has more <see cref="VehiclePart"/>
        /// items than the <paramref name="count"/></returns>
        private bool HasVehiclePartsDictionaryMoreThanIntElement(Dictionary<VehiclePartsGroup, Dictionary<VehiclePart, WorkshopInfos>> vehiclePartsDictionary, int count)
        {
            // A negative count is exceeded even by zero parts, so it returns true without
            // scanning.
            if (count < 0)
            {
                return true;
            }

            if (vehiclePartsDictionary == null)
            {
                return false;
            }

            // Counts across all groups and stops at the first part beyond the limit. Example: with
            // count 1, the second part found returns true.
            int items = 0;
            foreach (var vehiclePartsGroupCollection in vehiclePartsDictionary)
            {
                foreach (var vehiclePartsCollection in vehiclePartsGroupCollection.Value)
                {
                    if (vehiclePartsCollection.Key != null)
                    {
                        items++;
                        if (items > count)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool HasInstallableParts()
        {
            return false;
        }

        private bool OnSelectionBack()
        {
            return false;
        }
        #endregion Helper
        #endregion Private and protected methods
    }
}
