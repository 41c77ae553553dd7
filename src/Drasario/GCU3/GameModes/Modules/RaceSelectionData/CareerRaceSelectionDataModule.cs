/*
 * Career-mode race-selection module that builds its lists with `CareerRaceSelectionDataBuilder`,
 * scoped to the country of the currently running performance-shop game mode. It reacts to the
 * chosen element: it starts a race unless a one-shot warning is queued for it, advances the story
 * chapter, travels to another country's performance shop, or supplies country radio data for the
 * race. Next-chapter selection is blocked until the PlayGo manager reports finished, matching how
 * the builder enables that button.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.PlayGo;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public sealed class CareerRaceSelectionDataModule : IRaceSelectionDataModule
    {
        /// <summary>
        /// Subscribing removes the handler first, so adding the same handler twice still results in
        /// only one call per warning.
        /// </summary>
        public event Action WarningBeforeRaceStart
        {
            add
            {
                _warningBeforeRaceStartEvent -= value;
                _warningBeforeRaceStartEvent += value;
            }
            remove
            {
                _warningBeforeRaceStartEvent -= value;
            }
        }

        private Action? _warningBeforeRaceStartEvent = null;
        /// <summary>
        /// Event ids that should raise the warning once before starting. Duplicates are kept, so an
        /// id added twice warns twice.
        /// </summary>
        private List<UniqueId> _warningTriggeringRaceUids = new List<UniqueId>();

        public CareerRaceSelectionDataModule(IGameMode gameMode, RaceSelectionDataModuleParameters parameters) : base(gameMode, parameters)
        {

        }

        /// <summary>
        /// Builds a new builder on each call so the country and tooltip texts reflect the current
        /// game mode.
        /// </summary>
        protected override ScrollableItemsData.ScrollableItemsData CreateRaceSelectionData(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in ProjectSpecificGameMode? forcedRaceMode = null)
        {
            UniqueId countryFromPerformanceShop = GetCountryFromPerformanceShop();
            string mandatoryRaceToolTipText = MandatoryRaceToolTipText;
            string optionalRaceToolTipText = OptionalRaceToolTipText;
            return new CareerRaceSelectionDataBuilder(in countryFromPerformanceShop, in mandatoryRaceToolTipText, in optionalRaceToolTipText).Build(in availableVehiclesList, in forcedRaceMode);
        }

        public override async Task<ScrollableItemsData.ScrollableItemsData> CreateVehicleSelectionData(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, int? specificPlayerIndex)
        {
            return await ((IVehicleSelectionDataBuilder)new CareerVehicleSelectionDataBuilder()).Build(vehicleFilter, vehicleSelectionOverride, specificPlayerIndex);
        }

        /// <summary>
        /// The post-race handler is keyed only by the selected element's event id.
        /// </summary>
        public override IPostRaceHandler GetPostRaceHandler(in RaceSelectionDataElement raceSelectionDataElement)
        {
            UniqueId eventUniqueId = raceSelectionDataElement.EventUniqueId;
            return new Game.CareerPostRaceHandler(in eventUniqueId);
        }

        /// <summary>
        /// Resolves the event, its track, the track's topology, the radio configuration and that
        /// topology country's radio list in turn; any failed step returns null. The start radio,
        /// song and from-beginning flag come from the event's first radio-preferences extra info,
        /// or from default ids and false when there is none.
        /// </summary>
        public override GameModeRadioData GenerateRadioData(in RaceSelectionDataElement selectedRaceDataElement)
        {
            StoryCatalog storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
            if (!storyCatalog.Data.TryGetEventDescription(selectedRaceDataElement.EventUniqueId, out EventDescription eventDescription))
            {
                return null;
            }

            UniqueId eventUniqueId = eventDescription.RaceContext.TrackUID;
            TrackDescription trackDescription = default;
            if (!IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(in eventUniqueId, out trackDescription))
            {
                return null;
            }

            UniqueId topologyUID = trackDescription.Topology;
            TopologyDescription topologyDescription = default;
            if (!IBuildableCatalog<TopologiesCatalog, TopologiesCatalogData, TopologyDescription>.TryRetrieveDescription(in topologyUID, out topologyDescription))
            {
                return null;
            }

            if (!IConfigurationBuildableCatalog<RadioCatalog, RadioCatalogData, RadioDescription, RadioCatalogConfiguration>.TryRetrieveConfiguration(out RadioCatalogConfiguration configuration))
            {
                return null;
            }

            if (!configuration.TryRetrieveCountryRadios(topologyDescription.CountryUniqueId, out List<UniqueId> countryRadioUids))
            {
                return null;
            }

            if (eventDescription.TryGetFirstExtraInfo(out RadioPreferencesEventExtraInfo radioPreferencesEventExtraInfo))
            {
                return new GameModeRadioData(countryRadioUids, radioPreferencesEventExtraInfo.StartingRadioUniqueId, radioPreferencesEventExtraInfo.StartingSongUniqueId, radioPreferencesEventExtraInfo.StartSongFromBeginning);
            }
            else
            {
                return new GameModeRadioData(countryRadioUids, default(UniqueId), default(UniqueId), false);
            }
        }

        /// <summary>
        /// The chapter advance is awaited before the current chapter is read, so the lookup sees
        /// the new chapter. If that chapter has a main performance-shop country, that shop's game
        /// mode starts; otherwise the next onboarding race starts.
        /// </summary>
        public override async Task GoToNextChapterAsync(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            await Save.GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>().TryGoToNextChapter(GCU3StoryProgressionHelper.GetMainBookUniqueId());
            if (!GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(GCU3StoryProgressionHelper.GetMainBookUniqueId(), out var chapterDescription))
            {
                // A missing current chapter after advancing is treated as fatal.
                throw new Exception("Couldn't find current chapter in the story.");
            }

            var performanceShop = chapterDescription.ChapterPerformanceShopAvailability;
            if (performanceShop != null && performanceShop.TryGetMainPerformanceShopCountryUid(out UniqueId mainPerformanceShopUid))
            {
                PerformanceShopStarterHelper.StartGameMode(in mainPerformanceShopUid);
            }
            else
            {
                GCU3StoryOnBoardingHelper.StartNextOnBoardingRace(null);
            }
        }

        public void ShowRaceSelectionMenu()
        {
            // Rebuilds the list with no forced race mode and shows the menu.
            SetRaceSelectionMenuData(forcedRaceMode: null, show: true);
        }

        public override void Travel(TravelSelectionDataElement travelSelectionDataElement)
        {
            // Starts the performance-shop game mode for the element's destination. The builder may
            // have set that destination to `UniqueId.Invalid` when the current country is neither
            // configured country.
            UniqueId countryUnderFireDescription = travelSelectionDataElement.CountryUidToTravelTo;
            PerformanceShopStarterHelper.StartGameMode(in countryUnderFireDescription);
        }

        /// <summary>
        /// Returns the country of the running performance-shop game mode. It returns
        /// `UniqueId.Invalid` when the current mode is another type or its data is not
        /// `PerformanceShopGameModeData`.
        /// </summary>
        private UniqueId GetCountryFromPerformanceShop()
        {
            UniqueId countryUid = UniqueId.Invalid;

            PerformanceShopGameMode? performanceShopGameMode = GameModeManager.Instance.CurrentGameMode as PerformanceShopGameMode;
            if (performanceShopGameMode != null)
            {
                if (performanceShopGameMode.Data is PerformanceShopGameModeData performanceShopGameModeData)
                {
                    countryUid = performanceShopGameModeData.CountryId;
                }
            }
            return countryUid;
        }

        public void AddWarningTriggeringRacesUid(UniqueId uniqueId)
        {
            _warningTriggeringRaceUids.Add(uniqueId);
        }

        /// <summary>
        /// The selection is stored before the check, and cleared again if a warning fires.
        /// </summary>
        protected override void OnRaceSelected(RaceSelectionDataElement raceSelectionDataElement)
        {
            _selectedRaceSelectionData = raceSelectionDataElement;
            // A queued id is consumed, raises the warning, and stops selection without calling the
            // base, so the race doesn't start. Choosing the same race again then proceeds normally
            // unless the id was queued more than once.
            if (_warningTriggeringRaceUids.Contains(raceSelectionDataElement.EventUniqueId))
            {
                _warningTriggeringRaceUids.Remove(raceSelectionDataElement.EventUniqueId);
                _warningBeforeRaceStartEvent?.Invoke();
                _selectedRaceSelectionData = null;
            }
            else
            {
                base.OnRaceSelected(raceSelectionDataElement);
            }
        }

        protected override void OnNextChapterSelected(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            // Without a PlayGo manager, or before it finishes, the selection is silently ignored.
            if (!PlayGoManager.HasInstance || !PlayGoManager.Instance.IsFinished())
            {
                return;
            }
            base.OnNextChapterSelected(nextChapterSelectionDataElement);
        }
    }
}
