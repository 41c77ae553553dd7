/*
 * Runs the race-selection flow of a game mode, from picking a race mode and a race, through
 * optional race settings and one or two vehicles, to a queued start of the race game mode.
 * OnGameModeStart must run first: it takes the menus from other modules of the same game mode and
 * subscribes to their events, and the handlers then move the player from menu to menu. Across
 * these steps the module keeps the selected race, the chosen settings, the vehicles to race with
 * and a flag that blocks a second start request. Subclasses supply the race and vehicle lists, the
 * post-race handler, the radio data and the chapter and travel actions through the abstract
 * members. Delete unsubscribes from every menu and deletes the data the module built.
 */
using Cysharp.Threading.Tasks;
using Drasario.Common;
using Drasario.Core;
using Drasario.CoreUI;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game.TitleScreen;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Game.PriorityManagement;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Race;
using Drasario.GCU3.Racing;
using Drasario.GCU3.UI;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Vehicle.Characteristics;
using Drasario.Racing.Vehicle.Save;
using Drasario.Racing.Vehicle.Statistics;
using Drasario.Store;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    /// <summary>
    /// Abstract base for the selection modules; the two virtual flags below let a subclass turn on
    /// the race settings menu and the last-vehicle page memory.
    /// </summary>
    public abstract class IRaceSelectionDataModule : IGameModeModule
    {
        /// <summary>
        /// Localization key attached as a tooltip only to the TimeAttack entry built by
        /// ComputeRaceModeSelectionMenuData; every other mode gets an empty tooltip.
        /// </summary>
        private const string TIMEATTACK_TOOLTIP_LOCALIZETION_KEY = "TOOLTIP_TIMETRIAL_GAMEMODE";

        public RaceSelectionMenu RaceSelectionMenu => _raceSelectionMenu;

        private RaceSelectionMenu _raceSelectionMenu = null;

        /// <summary>
        /// Set by OnPlayModeSelected or by a subclass; ShowVehicleMenu reads it to choose between
        /// the solo and the two-player vehicle menu, and OnRaceSelected passes it to the settings
        /// menu.
        /// </summary>
        private bool _isSplitscreen = false;

        public bool IsSplitscreen
        {
            get => _isSplitscreen;
            protected set => _isSplitscreen = value;
        }

        private VehicleSelectionMenu _vehicleSelectionMenu = null;
        private SplitVehicleSelectionMenu _splitVehicleSelectionMenu = null;
        private RaceSettingsMenu _raceSettingsMenu = null;
        /// <summary>
        /// The race the player last picked; OnRaceSelectionMenuHidden clears it, and both vehicle
        /// confirmation handlers refuse to start a race while it is null.
        /// </summary>
        protected RaceSelectionDataElement _selectedRaceSelectionData = null;

        /// <summary>
        /// Menu data built by this module; it is deleted when replaced in ShowVehicleMenu and in
        /// Delete. The player 2 data is filled only in split screen.
        /// </summary>
        private ScrollableItemsData.ScrollableItemsData _raceData = null;
        private ScrollableItemsData.ScrollableItemsData _vehicleDataPlayer1 = null;
        private ScrollableItemsData.ScrollableItemsData _vehicleDataPlayer2 = null;

        private MapPreview _mapPreview = null;

        /// <summary>
        /// Both are false here. UseRaceSettingsMenu decides whether OnRaceSelected may open the
        /// settings menu; SaveLastSelectedVehicle picks the first vehicle page and is passed on to
        /// the solo vehicle menu.
        /// </summary>
        protected virtual bool UseRaceSettingsMenu { get { return false; } }
        protected virtual bool SaveLastSelectedVehicle { get { return false; } }
        
        private string _mandatoryRaceToolTipText = string.Empty;
        private string _optionalRaceToolTipText = string.Empty;

        protected string MandatoryRaceToolTipText => _mandatoryRaceToolTipText;
        protected string OptionalRaceToolTipText => _optionalRaceToolTipText;
        
        private ModalConfirmMenu _modalConfirmMenu = null;

        private PlayModeSelectionMenu _playModeSelectionMenu = null;
        private RaceSelectionDataModuleParameters _parameters = null;

        /// <summary>
        /// Choices from the settings menu; while null, StartRace plays the selected race without a
        /// free-play context.
        /// </summary>
        private RaceSettingsChoosedDatas _raceSettingsChoosedDatas = null;

        private RaceModeSelectionMenu _raceModeSelectionMenu;
        private RaceModeSelectionDataElement _selectedRaceModeData = null;
        
        /// <summary>
        /// Vehicles handed to the race; the list is reused, cleared and refilled by the vehicle
        /// confirmation handlers.
        /// </summary>
        private List<GCU3VehicleSaveData> _vehicles = null;
        /// <summary>
        /// Set on the first accepted vehicle confirmation so that a second confirmation during the
        /// fade starts no second race; only OnGameModeStart sets it back to false.
        /// </summary>
        private bool _raceStartRequested = false;
        private Action _raceAndVehicleSelectedEvent = null;

        public event Action RaceAndVehicleSelected
        {
            add
            {
                // Removing before adding means a handler added twice is still called once per
                // raise.
                _raceAndVehicleSelectedEvent -= value;
                _raceAndVehicleSelectedEvent += value;
            }

            remove
            {
                _raceAndVehicleSelectedEvent -= value;
            }
        }

        /// <summary>
        /// The parameters hold the localized titles used by the next-chapter and travel
        /// confirmation dialogs.
        /// </summary>
        public IRaceSelectionDataModule(IGameMode gameMode, RaceSelectionDataModuleParameters parameters) : base(gameMode)
        {
            _parameters = parameters;
        }

        /// <summary>
        /// Tears down in reverse of OnGameModeStart: frees the waiter StartRace may still hold,
        /// unsubscribes from each menu, then deletes the owned menu data.
        /// </summary>
        public override void Delete()
        {
            // HasInstance is checked so teardown does not depend on the waiter manager still
            // existing.
            if (WaiterManager.HasInstance)
            {
                WaiterManager.Instance.FreeWaiter(this);
            }

            if (_vehicles != null)
            {
                _vehicles.Clear();
                _vehicles = null;
            }

            _selectedRaceSelectionData = null;
            _selectedRaceModeData = null;

            if (_playModeSelectionMenu != null)
            {
                _playModeSelectionMenu.PlayModeSelected -= OnPlayModeSelected;
                _playModeSelectionMenu = null;
            }

            if (_vehicleSelectionMenu != null)
            {
                _vehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
                _vehicleSelectionMenu.MenuHidden -= OnVehicleSelectionMenuHidden;
                _vehicleSelectionMenu = null;
            }

            if (_raceModeSelectionMenu != null)
            {
                _raceModeSelectionMenu.RaceModeSelected -= OnRaceModeSelected;
                _raceModeSelectionMenu = null;
            }

            if (_splitVehicleSelectionMenu != null)
            {
                _splitVehicleSelectionMenu.VehicleSelectionFinished -= OnSplitScreenVehicleSelectionFinished;
                _splitVehicleSelectionMenu = null;
            }

            if (_raceSettingsMenu != null)
            {
                _raceSettingsMenu.SettingsConfirmed -= OnRaceSettingsConfirmed;
                _raceSettingsMenu = null;
            }

            if (_raceSelectionMenu != null)
            {
                _raceSelectionMenu.MenuHidden -= OnRaceSelectionMenuHidden;
                _raceSelectionMenu.NextChapterPreviewedEvent -= OnNextChapterPreviewed;
                _raceSelectionMenu.TravelPreviewedEvent -= OnTravelPreviewed;
                _raceSelectionMenu.RaceSelected -= OnRaceSelected;
                _raceSelectionMenu.NextChapterSelectedEvent -= OnNextChapterSelected;
                _raceSelectionMenu.TravelSelectedEvent -= OnTravelSelected;
                _raceSelectionMenu = null;
            }

            _mapPreview = null;

            if (_raceData != null)
            {
                _raceData.Delete();
                _raceData = null;
            }

            if (_vehicleDataPlayer1 != null)
            {
                _vehicleDataPlayer1.Delete();
                _vehicleDataPlayer1 = null;
            }

            if (_vehicleDataPlayer2 != null)
            {
                _vehicleDataPlayer2.Delete();
                _vehicleDataPlayer2 = null;
            }
            _raceAndVehicleSelectedEvent = null;
            if (_modalConfirmMenu != null)
            {
                // Both confirmation handlers are removed, since either one may still be waiting
                // for an answer.
                _modalConfirmMenu.ConfirmationChoosed -= OnNextChapterConfirmationChoosed;
                _modalConfirmMenu.ConfirmationChoosed -= OnTravelConfirmationChoosed;
                _modalConfirmMenu = null;
            }

            base.Delete();
        }

        /// <summary>
        /// Each menu comes from the first module of its type in the game mode; when a module is
        /// absent its field stays null and an error is logged.
        /// </summary>
        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            //Get PlayModeSelectionMenu
            if (GameMode.TryGetFirstModuleOfType(out TitleScreenMenusContainerModule titleScreenMenusContainerModule))
            {
                _playModeSelectionMenu = titleScreenMenusContainerModule.PrefabInstance.PlayModeSelectionMenu;
                _playModeSelectionMenu.PlayModeSelected += OnPlayModeSelected;
            }
            else if (GameMode is TitleScreenGameMode)
            {
                // The play-mode and split-screen menus are reported missing only in the title
                // screen game mode; other modes may run without them.
                IDrasarioLogger.LogError<GCU3Tags.UI>(("No PlayModeSelectionMenuModule"));
            }

            //Get RaceSelectionMenu
            GameMode.TryGetFirstModuleOfType(out RaceSelectionMenusContainerModule raceSelectionMenusContainerModule);
            // When this container is absent, the race, settings and race-mode menus all stay null,
            // and SetRaceSelectionMenuData then returns without doing anything.
            if (raceSelectionMenusContainerModule == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(("No RaceSelectionMenusContainerModule"));
            }
            else
            {
                _raceSelectionMenu = raceSelectionMenusContainerModule.PrefabInstance.RaceSelectionMenu;
                _raceSelectionMenu.MenuHidden += OnRaceSelectionMenuHidden;
                _raceSelectionMenu.NextChapterPreviewedEvent += OnNextChapterPreviewed;
                _raceSelectionMenu.TravelPreviewedEvent += OnTravelPreviewed;
                _raceSelectionMenu.RaceSelected += OnRaceSelected;
                _raceSelectionMenu.NextChapterSelectedEvent += OnNextChapterSelected;
                _raceSelectionMenu.TravelSelectedEvent += OnTravelSelected;

                _raceSettingsMenu = raceSelectionMenusContainerModule.PrefabInstance.RaceSettingsMenu;
                _raceSettingsMenu.SettingsConfirmed += OnRaceSettingsConfirmed;

                _raceModeSelectionMenu = raceSelectionMenusContainerModule.PrefabInstance.RaceModeSelectionMenu;
                _raceModeSelectionMenu.RaceModeSelected += OnRaceModeSelected;
            }

            //Get VehicleSelectionMenu
            if (GameMode.TryGetFirstModuleOfType(out VehicleSelectionMenuModule vehicleSelectionMenuModule))
            {
                _vehicleSelectionMenu = vehicleSelectionMenuModule.PrefabInstance;
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(("No VehicleSelectionMenuModule"));
            }

            //Get SplitVehicleSelectionMenuModule
            if (GameMode.TryGetFirstModuleOfType(out SplitVehicleSelectionMenuModule splitVehicleSelectionMenuModule))
            {
                _splitVehicleSelectionMenu = splitVehicleSelectionMenuModule.PrefabInstance;
            }
            else if (GameMode is TitleScreenGameMode)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(("No SplitVehicleSelectionMenuModule"));
            }

            //Get MapPreviewModule
            if (GameMode.TryGetFirstModuleOfType(out MapPreviewModule mapPreviewModule))
            {
                _mapPreview = mapPreviewModule.PrefabInstance;
            }
            else
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(("No MapPreviewModule. Can't set preview."));
            }

            //Get ModalConfirmMenuModule
            if (GameMode.TryGetFirstModuleOfType(out ModalConfirmMenuModule modalConfirmMenuModule))
            {
                // The confirmation dialog is optional; without it, next-chapter and travel
                // selections are ignored.
                _modalConfirmMenu = modalConfirmMenuModule.PrefabInstance;
            }

            // Cleared each time the mode starts so that a new race can be requested.
            _raceStartRequested = false;
        }

        /// <summary>
        /// Uses the filter override from the settings menu when one is given, otherwise the vehicle
        /// requirements of the story event, and adds any event vehicle override. Old player data is
        /// deleted before it is replaced. In split screen it builds data for player indices 0 and
        /// 1, holds a 0.1 fade while the race menu ignores input, and shows the split menu;
        /// OnSplitScreenFirstVehiclesSpawn lifts that fade. In solo it wires the vehicle menu and
        /// shows it with no fade.
        /// </summary>
        private async void ShowVehicleMenu(RaceSelectionDataElement raceSelectionDataElement, IVehicleFilter vehicleFilterOverride = null)
        {
            IVehicleFilter vehicleFilter = null;

            if (vehicleFilterOverride == null)
            {
                TryGetVehicleFilter(raceSelectionDataElement, out vehicleFilter);
            }
            else
            {
                vehicleFilter = vehicleFilterOverride;
            }

            TryGetVehicleSelectionOverride(raceSelectionDataElement, out IVehicleSelectionOverride vehicleSelectionOverride);

            if (_vehicleDataPlayer1 != null)
            {
                _vehicleDataPlayer1.Delete();
            }

            if (_isSplitscreen)
            {
                _vehicleDataPlayer1 = await CreateVehicleSelectionData(vehicleFilter, vehicleSelectionOverride, 0);

                if (_vehicleDataPlayer2 != null)
                {
                    _vehicleDataPlayer2.Delete();
                }

                _vehicleDataPlayer2 = await CreateVehicleSelectionData(vehicleFilter, vehicleSelectionOverride, 1);

                int firstPlayerDataPageToShow = VehicleSelectionDataPageToShow(0);
                int secondPlayerDataPageToShow = VehicleSelectionDataPageToShow(1);

                // The input preventer stops the race menu from reacting to the player while the
                // fade is awaited.
                _raceSelectionMenu.AddInputPreventer(this);
                await GCU3FadeManager.Instance.RegisterFaderRequest(this, 0.1f);
                _raceSelectionMenu.RemoveInputPreventer(this);

                _splitVehicleSelectionMenu.VehicleSelectionFinished += OnSplitScreenVehicleSelectionFinished;
                _splitVehicleSelectionMenu.FirstVehiclesSpawned += OnSplitScreenFirstVehiclesSpawn;
                _splitVehicleSelectionMenu.Initialize(_vehicleDataPlayer1, _vehicleDataPlayer2, firstPlayerDataPageToShow, secondPlayerDataPageToShow);
                _splitVehicleSelectionMenu.Show();
            }
            else
            {
                _vehicleDataPlayer1 = await CreateVehicleSelectionData(vehicleFilter, vehicleSelectionOverride);
                // OnVehicleSelectionMenuHidden removes VehicleSelected again, so each showing adds
                // it once.
                _vehicleSelectionMenu.MenuHidden += OnVehicleSelectionMenuHidden;
                _vehicleSelectionMenu.VehicleSelected += OnVehicleSelected;
                int dataPageToShow = VehicleSelectionDataPageToShow(0);
                _vehicleSelectionMenu.Initialize(_vehicleDataPlayer1, true, dataPageToShow, SaveLastSelectedVehicle);
                _vehicleSelectionMenu.Show();
            }
        }

        /// <summary>
        /// Returns 0 unless last-vehicle memory is on and the player's last pick was a career
        /// vehicle, in which case it returns 1. When the manager has no entry for the player, a new
        /// LastVehicleSelectedData is used and its IsCareerVehicle decides. Example: memory on,
        /// player 0 last picked a career vehicle, so the result is 1.
        /// </summary>
        private int VehicleSelectionDataPageToShow(int playerIndex)
        {
            if (!SaveLastSelectedVehicle)
            {
                return 0;
            }

            if (!GCU3GameManager.Instance.LastSelectedVehicleModelByPlayerIndex.TryGetValue(playerIndex, out LastVehicleSelectedData lastVehicleSelectedData))
            {
                lastVehicleSelectedData = new LastVehicleSelectedData();
            }

            if (!lastVehicleSelectedData.IsCareerVehicle)
            {
                return 0;
            }

            return 1;

            
        }

        /// <summary>
        /// Builds the race list from every vehicle the player can use, unfiltered, and the optional
        /// forced race mode. A null result from the subclass stops here and leaves the menu as it
        /// was. The map preview is given the same data before the menu is initialized, and the menu
        /// is shown only when asked.
        /// </summary>
        protected async void SetRaceSelectionMenuData(ProjectSpecificGameMode? forcedRaceMode = null, bool show = false)
        {
            if (_raceSelectionMenu == null)
            {
                return;
            }

            _raceData = CreateRaceSelectionData(await ConstructAvailableVehicleSaveDatasList(), forcedRaceMode);
            if (_raceData == null)
            {
                return;
            }

            if (_mapPreview != null)
            {
                _mapPreview.InitializeFromData(_raceData);
            }

            _raceSelectionMenu.Initialize(_raceData);

            if (show)
            {
                _raceSelectionMenu.Show();
            }
        }

        /// <summary>
        /// Builds a single page from the free-play settings asset, using the split-screen list or
        /// the solo list. Each section adds an optional separator title and then one element per
        /// race mode, in list order.
        /// </summary>
        public static ScrollableItemsData.ScrollableItemsData ComputeRaceModeSelectionMenuData(bool splitscreen)
        {
            ScrollableItemsData.ScrollableItemsData raceModeData = new ScrollableItemsData.ScrollableItemsData();
            ScrollableItemsDataPage raceModeListPage = new ScrollableItemsDataPage();
            raceModeData.AddPage(raceModeListPage);
            FreePlayRaceListSettings freePlayRaceListSettings = DatabaseManager.Instance.GetScriptableObject<FreePlayRaceListSettings>();
            var sectionInfosList = (splitscreen ? freePlayRaceListSettings.SplitscreenRaceModeInfos : freePlayRaceListSettings.SoloRaceModeInfos).SectionInfosList;
            for (int i = 0; i < sectionInfosList.Count; i++)
            {
                var sectionInfo = sectionInfosList[i];
                var raceModesList = sectionInfo.RaceModesList;
                
                // The title is skipped when it is null, empty or equal to the literal "--NOTHING
                // SELECTED--".
                if (sectionInfo.LocalizedSectionTitle != null && !string.IsNullOrEmpty(sectionInfo.LocalizedSectionTitle.Identifier) && sectionInfo.LocalizedSectionTitle.Identifier != "--NOTHING SELECTED--")
                { 
                    raceModeListPage.AddElement(new SeparatorDataElement(sectionInfo.LocalizedSectionTitle.Identifier, true));
                }

                int count = raceModesList.Count;
                for (int j = 0; j < count; j++)
                {
                    var modeSetup = raceModesList[j];

                    string tooltip = string.Empty;

                    if (modeSetup == GCU3SpecificGameModes.TimeAttack)
                    {
                        tooltip = TIMEATTACK_TOOLTIP_LOCALIZETION_KEY;
                    }
                    
                    raceModeListPage.AddElement(new RaceModeSelectionDataElement(modeSetup, tooltip));
                }
            }

            return raceModeData;
        }

        /// <summary>
        /// Stored as given; subclasses read it back through the protected tooltip properties.
        /// </summary>
        public void SetOptionalRaceToolTip(in string toolTipText)
        {
            _optionalRaceToolTipText = toolTipText;
        }

        public void SetMandatoryRaceToolTip(in string toolTipText)
        {
            _mandatoryRaceToolTipText = toolTipText;
        }

        public RaceSelectionDataElement GetSelectedRaceSelectionData()
        {
            return _selectedRaceSelectionData;
        }

        /// <summary>
        /// Hides each menu that currently has a MenuContext; a non-null context is the test for a
        /// shown menu. All six menu fields are dereferenced, so each must have been found in
        /// OnGameModeStart.
        /// </summary>
        public void ReturnToSplitScreenSelection()
        {
            if (_splitVehicleSelectionMenu.MenuContext != null)
            {
                _splitVehicleSelectionMenu.Hide();
            }

            if (_vehicleSelectionMenu.MenuContext != null)
            {
                _vehicleSelectionMenu.Hide();
            }

            if (_modalConfirmMenu.MenuContext != null)
            {
                _modalConfirmMenu.Hide();
            }

            if (_raceSettingsMenu.MenuContext != null)
            {
                _raceSettingsMenu.Hide();
            }

            if (_raceSelectionMenu.MenuContext != null)
            {
                _raceSelectionMenu.Hide();
            }

            if (_raceModeSelectionMenu.MenuContext != null)
            {
                _raceModeSelectionMenu.Hide();
            }
        }

        /// <summary>
        /// Looks the race's event up in the story catalog by EventUniqueId. A null element or an
        /// unknown id gives a null filter and false.
        /// </summary>
        private static bool TryGetVehicleFilter(RaceSelectionDataElement raceSelectionDataElement, out IVehicleFilter vehicleFilter)
        {
            StoryCatalogData storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            
            if (raceSelectionDataElement != null && storyCatalog.TryGetEventDescription(raceSelectionDataElement.EventUniqueId, out EventDescription eventDescription))
            {
                vehicleFilter = eventDescription.VehicleRequirements;
            }
            else
            {
                vehicleFilter = null;
            }

            return vehicleFilter != null;
        }

        private static bool TryGetVehicleSelectionOverride(RaceSelectionDataElement raceSelectionDataElement, out IVehicleSelectionOverride vehicleSelectionOverride)
        {
            StoryCatalogData storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;

            if (raceSelectionDataElement != null && storyCatalog.TryGetEventDescription(raceSelectionDataElement.EventUniqueId, out var eventDescription))
            {
                // A missing RaceContext makes the conditional chain yield null, and the method
                // returns false.
                vehicleSelectionOverride = eventDescription?.RaceContext?.VehicleSelectionOverride ?? null;
            }
            else
            {
                vehicleSelectionOverride = null;
            }

            return vehicleSelectionOverride != null;
        }

        /// <summary>
        /// Asks the subclass for vehicle data with no filter, no override and no player index, then
        /// flattens every page into one list. Only VehicleSelectionDataElement entries are kept, so
        /// separators and other elements are dropped. Example: pages holding 3 and 2 vehicles plus
        /// a separator give a list of 5.
        /// </summary>
        private async Task<List<GCU3VehicleSaveData>> ConstructAvailableVehicleSaveDatasList()
        {
            var vehiculedatas = await CreateVehicleSelectionData(null, null);

            List<GCU3VehicleSaveData> vehicleSaveDataList = new();

            int count = vehiculedatas.DataPagesList.Count;
            for (int i = 0; i < count; i++)
            {
                var dataPages = vehiculedatas.DataPagesList[i];
                int elementCount = dataPages.ElementsList.Count;
                for (int j = 0; j < elementCount; j++)
                {
                    if (dataPages.ElementsList[j] is VehicleSelectionDataElement vehicleSelectionDataElement)
                    {
                        vehicleSaveDataList.Add(vehicleSelectionDataElement.VehicleSaveData);
                    }
                }
            }
            
            return vehicleSaveDataList;
        }

        /// <summary>
        /// May return null, and SetRaceSelectionMenuData then leaves the race menu unchanged.
        /// </summary>
        protected abstract ScrollableItemsData.ScrollableItemsData CreateRaceSelectionData(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in ProjectSpecificGameMode? forcedRaceMode = null);

        /// <summary>
        /// specificPlayerIndex is 0 or 1 for the split-screen menus and null for the solo menu and
        /// for the available-vehicle list.
        /// </summary>
        public abstract Task<ScrollableItemsData.ScrollableItemsData> CreateVehicleSelectionData(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, int? specificPlayerIndex = null);

        /// <summary>
        /// StartRace clones the returned handler before using it.
        /// </summary>
        public abstract IPostRaceHandler GetPostRaceHandler(in RaceSelectionDataElement raceSelectionDataElement);
        public abstract GameModeRadioData GenerateRadioData(in RaceSelectionDataElement raceSelectionDataElement);

        /// <summary>
        /// GoToNextChapterAsync is awaited inside the task queued with the priority manager, while
        /// Travel runs synchronously in its own task.
        /// </summary>
        public abstract Task GoToNextChapterAsync(NextChapterSelectionDataElement nextChapterSelectionDataElement);
        public abstract void Travel(TravelSelectionDataElement travelSelectionDataElement);

        /// <summary>
        /// Succeeds only when the current game mode is a PerformanceShopGameMode whose data is
        /// PerformanceShopGameModeData; otherwise countryUid stays UniqueId.Invalid.
        /// </summary>
        private bool TryGetCountryFromPerformanceShop(out UniqueId countryUid)
        {
            countryUid = UniqueId.Invalid;
            var performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
            if (performanceShopGameMode != null)
            {
                var gameModeData = performanceShopGameMode.Data as PerformanceShopGameModeData;
                if (gameModeData != null)
                {
                    countryUid = gameModeData.CountryId;
                    return true;
                }
            }

            return false;
        }

        private void OnPlayModeSelected(bool isSplitscreen)
        {
            _isSplitscreen = isSplitscreen;
        }

        /// <summary>
        /// Rejects missing data and repeat calls, then awaits a 0.5 fade before raising
        /// RaceAndVehicleSelected and starting the race with the single chosen vehicle.
        /// StartGameModeWhenAuthorized lifts that fade.
        /// </summary>
        private async void OnVehicleSelected(GCU3VehicleSaveData vehicleSaveData)
        {
            if(_selectedRaceSelectionData == null || vehicleSaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(($"Can't start race, incorrect datas"));
                return;
            }
            if (_raceStartRequested)
            {
                return;
            }
            _raceStartRequested = true;

            await GCU3FadeManager.Instance.RegisterFaderRequest(this, 0.5f);

            _raceAndVehicleSelectedEvent?.Invoke();

            if (_vehicles == null)
            {
                _vehicles = new List<GCU3VehicleSaveData>();
            }
            _vehicles.Clear();
            _vehicles.Add(vehicleSaveData);
            StartRace();
        }

        /// <summary>
        /// Split-screen counterpart of OnVehicleSelected: the same checks and fade, but it copies
        /// every player's vehicle into the race list.
        /// </summary>
        private async void OnSplitScreenVehicleSelectionFinished(List<GCU3VehicleSaveData> vehicles)
        {
            if (_selectedRaceSelectionData == null || vehicles == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(($"Can't start race, incorrect datas"));
                return;
            }

            if(_raceStartRequested)
            {
                return;
            }
            _raceStartRequested = true;

            await GCU3FadeManager.Instance.RegisterFaderRequest(this, 0.5f);

            _raceAndVehicleSelectedEvent?.Invoke();

            if (_vehicles == null)
            {
                _vehicles = new List<GCU3VehicleSaveData>();
            }
            _vehicles.Clear();
            _vehicles.AddRange(vehicles);
            StartRace();
        }

        /// <summary>
        /// One-shot: it unsubscribes itself, then lifts over 0.2 the fade that ShowVehicleMenu held
        /// while building the split menu.
        /// </summary>
        private async void OnSplitScreenFirstVehiclesSpawn()
        {
            _splitVehicleSelectionMenu.FirstVehiclesSpawned -= OnSplitScreenFirstVehiclesSpawn;
            await GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.2f);
        }

        /// <summary>
        /// Runs once the priority manager allows it; it starts the race game mode and then lifts
        /// the fade taken by the vehicle confirmation handlers.
        /// </summary>
        private async Task StartGameModeWhenAuthorized(GCU3RaceModeData raceModeData, GameModeInfo gameModeInfo)
        {
            GCU3GameModeManager.Instance.StartGameMode(gameModeInfo, raceModeData);
            GCU3FadeManager.Instance.UnregisterFaderRequest(this, 0.5f);
            await Task.CompletedTask;
        }

        /// <summary>
        /// With settings, builds a free-play race context and may pick an opponent preset bank from
        /// the first vehicle's PI. Without settings, the selected race is used as it is. It then
        /// prepares the race mode data, attaches radio data and queues the game mode start with the
        /// load-race priority.
        /// </summary>
        private async Task StartRace()
        {

            IGCU3Race race = _selectedRaceSelectionData.Race;
            IPostRaceHandler postRaceHandler = GetPostRaceHandler(in _selectedRaceSelectionData).Clone();

            GCU3Race raceToPlay;

            if (_raceSettingsChoosedDatas != null)
            {
                // The default of a nullable UniqueId is null, so no bank override is used unless
                // the lookup below finds one.
                UniqueId? vehiclePresetBankIdOverride = default;
                if (_raceSettingsChoosedDatas.AdaptativeTrafficDataSetup)
                {
                    // Default to min value, AIVehiclePresetBankIdOverride will remain empty.
                    // Works as intended even in the case PI is 0.
                    var vehicleSaveData = _vehicles[0];
                    float playerPI = 0.0f;
                    // A stored PI above 0 is used directly; otherwise the value is computed from
                    // the vehicle's statistics.
                    if (vehicleSaveData is GCU3VehicleSaveData gcu3VehicleSaveData && gcu3VehicleSaveData.PI > 0.0f)
                    {
                        playerPI = gcu3VehicleSaveData.PI;
                    }
                    else
                    {
                        // An invisible waiter is held during the async computation and freed after
                        // it; Delete also frees it.
                        WaiterManager.Instance.RequestWaiter(this, SimpleWaiterDisplayMode.Invisible);
                        var vehicleCharacteristicsComputationData = new GCU3VehicleCharacteristicsComputationData(vehicleSaveData);
                        var vehicleStatisticsData = await new VehicleStatistics(vehicleSaveData, vehicleCharacteristicsComputationData).ComputeStatisticsAsync();
                        playerPI = vehicleStatisticsData.Ip;
                        WaiterManager.Instance.FreeWaiter(this);
                    }

                    if (GCU3VehicleCategoryHelper.TryGetVehicleCategoryFromPI(playerPI, out var playerVehicleCategory))
                    {
                        var freePlayOpponentVehiclePresetBanks = _raceSettingsChoosedDatas.FreePlayRaceSettingsParameters;
                        // A null category passes a null id to the bank lookup.
                        freePlayOpponentVehiclePresetBanks.TryGetVehiclePresetBank(playerVehicleCategory?.UniqueId, _raceSettingsChoosedDatas.OpponentDifficultyIndex, out vehiclePresetBankIdOverride);
                    }
                }
                else
                {
                    // Without adaptive traffic, the override chosen in the settings menu is used
                    // as it is.
                    vehiclePresetBankIdOverride = _raceSettingsChoosedDatas.AIVehiclePresetBankIdOverride;
                }

                raceToPlay = new GCU3Race(new GCU3FreePlayRaceContext(race, _raceSettingsChoosedDatas.OpponentCount, _raceSettingsChoosedDatas.LapCount, 
                    _raceSettingsChoosedDatas.GentleRunTimerModifierCurveModifier, _raceSettingsChoosedDatas.TrafficDataSetup, vehiclePresetBankIdOverride, _raceSettingsChoosedDatas.Weather));
            }
            else
            {
                raceToPlay = new GCU3Race(race);
            }

            GCU3Race chosenRace = new GCU3Race(raceToPlay);

            // On failure it logs and returns, and nothing is queued with the priority manager.
            if (!GCU3RaceModeHelpers.TryPrepareRaceMode(in chosenRace, _vehicles, postRaceHandler, out GCU3RaceModeData raceModeData, out GameModeInfo gameModeInfo))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>(($"Can't prepare the racemode, incorrect datas"));
                return;
            }

            raceModeData.RadioData = GenerateRadioData(in _selectedRaceSelectionData);

            // A missing priority settings entry throws instead of starting the race.
            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            // The start is deferred to the priority manager; the lambda captures the prepared data
            // and ignores the token.
            PriorityManager.Instance.RequestTaskExecution(new(priorityManagerSettings.LoadRacePriorityParameters,
                (CancellationToken token) => StartGameModeWhenAuthorized(raceModeData, gameModeInfo)));
        }

        /// <summary>
        /// After this, a late vehicle confirmation logs an error instead of starting a race.
        /// </summary>
        private void OnRaceSelectionMenuHidden()
        {
            _selectedRaceSelectionData = null;
        }

        /// <summary>
        /// Removing VehicleSelected here lets ShowVehicleMenu add it again without stacking
        /// handlers.
        /// </summary>
        private void OnVehicleSelectionMenuHidden()
        {
            if (_vehicleSelectionMenu != null)
            {
                _vehicleSelectionMenu.VehicleSelected -= OnVehicleSelected;
            }
        }

        /// <summary>
        /// Acts only when a map preview exists. The country comes from the current performance-shop
        /// game mode first, then from story progression, and nothing happens when neither gives
        /// one. It is activated on the race menu's MapPreviewHandler.
        /// </summary>
        private void OnTravelPreviewed(TravelSelectionDataElement travelSelectionDataElement)
        {
            if (_mapPreview == null || travelSelectionDataElement == null)
                return;

            UniqueId countryUid;
            if(!TryGetCountryFromPerformanceShop(out countryUid) && !GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out countryUid))
            {
                return;
            }

            _raceSelectionMenu.MapPreviewHandler.ActivateCountry(countryUid);
        }

        /// <summary>
        /// Same lookup and activation as OnTravelPreviewed, for next-chapter entries.
        /// </summary>
        private void OnNextChapterPreviewed(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            if (_mapPreview == null || nextChapterSelectionDataElement == null)
                return;

            UniqueId countryUid;
            if (!TryGetCountryFromPerformanceShop(out countryUid) && !GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out countryUid))
            {
                return;
            }

            _raceSelectionMenu.MapPreviewHandler.ActivateCountry(countryUid);
        }

        /// <summary>
        /// Rebuilds the race list forced to the chosen mode and shows it; a null element only
        /// clears the stored mode.
        /// </summary>
        private void OnRaceModeSelected(RaceModeSelectionDataElement raceModeSelectionDataElement)
        {
            _selectedRaceModeData = raceModeSelectionDataElement;
            if (_selectedRaceModeData == null)
                return;

            SetRaceSelectionMenuData(_selectedRaceModeData.RaceMode, true);
        }

        /// <summary>
        /// The selection is stored even when it cannot start, so a later hide or settings
        /// confirmation sees it. Race flags are computed only when the subclass enables the
        /// settings menu and the race has a mode setup. Any flag opens the settings menu, whose
        /// confirmation continues to ShowVehicleMenu; no flag goes straight to the vehicle menu.
        /// </summary>
        protected virtual void OnRaceSelected(RaceSelectionDataElement raceSelectionDataElement)
        {
            _selectedRaceSelectionData = raceSelectionDataElement;

            if (_selectedRaceSelectionData == null ||  _vehicleSelectionMenu == null)
                return;

            if (!_selectedRaceSelectionData.CanStartRace)
                return;

            IGCU3Race race = raceSelectionDataElement.Race;
            FreePlayRaceSettingsParameters.RaceSettingsFlag raceSettingFlag = FreePlayRaceSettingsParameters.RaceSettingsFlag.None;

            if (UseRaceSettingsMenu && _raceSettingsMenu != null && race != null && race.RaceModeSetup != null)
            {
                var additionalFlags = _raceSettingsMenu.FreePlayRaceSettingsParameters.GetFlagsForRaceMode(race.RaceModeSetup.GameMode);
                raceSettingFlag = RaceSettingsMenu.GetRaceFlags(race, additionalFlags);
            }

            if (raceSettingFlag != FreePlayRaceSettingsParameters.RaceSettingsFlag.None)
            {
                _raceSettingsMenu.Initialize(race, raceSettingFlag, IsSplitscreen);
                _raceSettingsMenu.Show();
            }
            else
            {
                // Cleared so that StartRace builds a plain GCU3Race for this race.
                _raceSettingsChoosedDatas = null;
                ShowVehicleMenu(raceSelectionDataElement);
            }
        }

        /// <summary>
        /// The filter override from the settings menu replaces the story event's vehicle
        /// requirements in ShowVehicleMenu.
        /// </summary>
        private void OnRaceSettingsConfirmed(RaceSettingsChoosedDatas raceSettingsChoosedDatas, IVehicleFilter playerVehicleFilterOverride)
        {
            // These settings persist on the module and are applied by StartRace until a race
            // that skips the settings menu is selected.
            _raceSettingsChoosedDatas = raceSettingsChoosedDatas;

            _raceSettingsMenu.Hide();
            ShowVehicleMenu(_selectedRaceSelectionData, playerVehicleFilterOverride);
        }

        /// <summary>
        /// Passes the element to the dialog as its data; the answer handler is added for each
        /// showing and removes itself on the first answer.
        /// </summary>
        protected virtual void OnNextChapterSelected(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            if (_modalConfirmMenu == null)
                return;

            _modalConfirmMenu.Initialize(nextChapterSelectionDataElement, _parameters.NextChapterConfirmTitleLocalizedString.Identifier, "", "");

            _modalConfirmMenu.ConfirmationChoosed += OnNextChapterConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        /// <summary>
        /// Unsubscribes first so each showing gets exactly one response, and a declined dialog does
        /// nothing. The data is cast with as, so data of any other type reaches the subclass as
        /// null.
        /// </summary>
        private void OnNextChapterConfirmationChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnNextChapterConfirmationChoosed;
            if (!confirmed)
            {
                return;
            }

            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }

            var nextChapterSelectionDataElement = data as NextChapterSelectionDataElement;
            PriorityManager.Instance.RequestTaskExecution(new(priorityManagerSettings.GoToNextChapterPriorityParameters,
                (CancellationToken token) => GoToNextChapterWhenAuthorized(nextChapterSelectionDataElement)));
        }

        private async Task GoToNextChapterWhenAuthorized(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            await GoToNextChapterAsync(nextChapterSelectionDataElement);
        }

        private void OnTravelSelected(TravelSelectionDataElement travelSelectionDataElement)
        {
            if (_modalConfirmMenu == null)
                return;

            _modalConfirmMenu.Initialize(travelSelectionDataElement, _parameters.TravelConfirmTitleLocalizedString.Identifier, "", "");

            _modalConfirmMenu.ConfirmationChoosed += OnTravelConfirmationChoosed;
            _modalConfirmMenu.Show();
        }

        /// <summary>
        /// Works like OnNextChapterConfirmationChoosed; travel is queued with the same next-chapter
        /// priority parameters.
        /// </summary>
        private void OnTravelConfirmationChoosed(bool confirmed, object data)
        {
            _modalConfirmMenu.ConfirmationChoosed -= OnTravelConfirmationChoosed;
            if (!confirmed)
            {
                return;
            }

            if (!IGameManager.Instance.GameSettingsContainer.TryGetSettings(out GCU3PriorityManagerSettings priorityManagerSettings))
            {
                throw new Exception("Couldn't find priorityManagerSettings in the gameSettingsContainer.");
            }
            var travelSelectionDataElement = data as TravelSelectionDataElement;
            PriorityManager.Instance.RequestTaskExecution(new(priorityManagerSettings.GoToNextChapterPriorityParameters,
                (CancellationToken token) => TravelWhenAuthorized(travelSelectionDataElement)));
        }

        /// <summary>
        /// Travel is synchronous, so a completed task is returned for the priority manager.
        /// </summary>
        private Task TravelWhenAuthorized(TravelSelectionDataElement travelSelectionDataElement)
        {
            Travel(travelSelectionDataElement);

            return Task.CompletedTask;
        }
    }
}
