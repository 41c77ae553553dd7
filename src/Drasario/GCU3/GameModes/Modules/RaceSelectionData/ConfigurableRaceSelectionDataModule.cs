/*
 * A race-selection module whose behaviour is supplied after construction. Initialize stores a
 * race-list builder, a vehicle-list builder, a post-race handler and two flags, then builds the
 * menu data, and the overrides delegate to those stored pieces. It also drives career story
 * progression: advancing a chapter starts the chapter intro, a performance shop or the next
 * onboarding race. Initialize must run before any builder-backed override, because until then the
 * builders are null. Delete nulls them again.
 */
using System.Collections.Generic;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.Core.Game;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Game;
using Drasario.GCU3.Vehicle;
using System;
using Drasario.Core;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    public sealed class ConfigurableRaceSelectionDataModule : IRaceSelectionDataModule
    {
        private IRaceSelectionDataBuilder _raceSelectionDataBuilder;
        private IVehicleSelectionDataBuilder _vehicleSelectionDataBuilder;
        private IPostRaceHandler _postRaceHandler;
        private bool _useRaceSettingsMenu;
        private bool _saveLastSelectedVehicle;

        /// <summary>
        /// Only records the split-screen flag; the builders and handler stay null until Initialize
        /// is called.
        /// </summary>
        public ConfigurableRaceSelectionDataModule(IGameMode gameMode, RaceSelectionDataModuleParameters parameters, bool isSplitscreen) : base(gameMode, parameters)
        {
            IsSplitscreen = isSplitscreen;
        }

        protected override bool UseRaceSettingsMenu { get { return _useRaceSettingsMenu; } }

        protected override bool SaveLastSelectedVehicle { get { return _saveLastSelectedVehicle; } }

        public override void Delete()
        {
            _raceSelectionDataBuilder = null;
            _vehicleSelectionDataBuilder = null;
            _postRaceHandler = null;
        }

        /// <summary>
        /// All fields are assigned before SetRaceSelectionMenuData is invoked, so anything it reads
        /// through this module's overrides sees the configured values.
        /// </summary>
        public void Initialize(in IRaceSelectionDataBuilder raceSelectionDataBuilder, in IVehicleSelectionDataBuilder vehicleSelectionDataBuilder, in IPostRaceHandler postRaceHandler, in bool useRaceSettingsMenu, in bool saveLastSelectedVehicle)
        {
            _raceSelectionDataBuilder = raceSelectionDataBuilder;
            _vehicleSelectionDataBuilder = vehicleSelectionDataBuilder;
            _postRaceHandler = postRaceHandler;
            _useRaceSettingsMenu = useRaceSettingsMenu;
            _saveLastSelectedVehicle = saveLastSelectedVehicle;

            SetRaceSelectionMenuData();
        }

        protected override ScrollableItemsData.ScrollableItemsData CreateRaceSelectionData(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in System.Nullable<ProjectSpecificGameMode> forcedRaceMode = null)
        {
            // Throws a NullReferenceException if Initialize has not supplied a builder or Delete
            // has cleared it.
            return _raceSelectionDataBuilder.Build(in availableVehiclesList, in forcedRaceMode);
        }

        public override async System.Threading.Tasks.Task<ScrollableItemsData.ScrollableItemsData> CreateVehicleSelectionData(IVehicleFilter vehicleFilter, IVehicleSelectionOverride vehicleSelectionOverride, System.Nullable<int> specificPlayerIndex)
        {
            return await _vehicleSelectionDataBuilder.Build(vehicleFilter, vehicleSelectionOverride, specificPlayerIndex);
        }

        /// <summary>
        /// Returns the one stored handler instance. For a career handler, the selected event's id
        /// is first written onto it, so the shared object always carries the most recently
        /// requested event. In that case raceSelectionDataElement must be non-null.
        /// </summary>
        public override IPostRaceHandler GetPostRaceHandler(in RaceSelectionDataElement raceSelectionDataElement)
        {
            if (_postRaceHandler != null)
            {
                if (_postRaceHandler is CareerPostRaceHandler careerPostRaceHandler)
                {
                    careerPostRaceHandler.EventUniqueId = raceSelectionDataElement.EventUniqueId;
                }
            }

            return _postRaceHandler;
        }

        /// <summary>
        /// Returns null when no post-race handler is configured or no race is selected; otherwise
        /// the handler builds the radio data for the selected event.
        /// </summary>
        public override GameModeRadioData GenerateRadioData(in Modules.RaceSelectionData.RaceSelectionDataElement selectedRaceDataElement)
        {
            if (_postRaceHandler == null)
            {
                return null;
            }

            if (selectedRaceDataElement == null)
            {
                return null;
            }

            return _postRaceHandler.GenerateRadioData(selectedRaceDataElement.EventUniqueId);
        }

        /// <summary>
        /// Does nothing unless the race builder is the career one, so other configurations complete
        /// immediately.
        /// </summary>
        public override async System.Threading.Tasks.Task GoToNextChapterAsync(NextChapterSelectionDataElement nextChapterSelectionDataElement)
        {
            if (_raceSelectionDataBuilder is CareerRaceSelectionDataBuilder)
            {
                await GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>().TryGoToNextChapter(GCU3StoryProgressionHelper.GetMainBookUniqueId());

                // The chapter read below is whichever one is current once the awaited advance has
                // finished, whatever that call reported.
                UniqueId mainBookUid = GCU3StoryProgressionHelper.GetMainBookUniqueId();
                if (!GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in mainBookUid, out ChapterDescription currentChapterDescription))
                {
                    throw new System.Exception("Couldn't find current chapter in the story.");
                }

                // Priority order: an intro behavior that exists and is not yet validated for this
                // chapter starts its own game mode first. Failing that, a chapter with a main
                // performance shop country opens that shop. Only when neither applies does the
                // next onboarding race start, given the stored post-race handler.
                if (currentChapterDescription.ChapterIntroBehavior != null && !currentChapterDescription.ChapterIntroBehavior.IsValidated(currentChapterDescription))
                {
                    currentChapterDescription.ChapterIntroBehavior.StartGameMode();
                }
                else if(currentChapterDescription.ChapterPerformanceShopAvailability != null && currentChapterDescription.ChapterPerformanceShopAvailability.TryGetMainPerformanceShopCountryUid(out var countryUid))
                {
                    PerformanceShopStarterHelper.StartGameMode(in countryUid);
                }
                else
                {
                    GCU3StoryOnBoardingHelper.StartNextOnBoardingRace(_postRaceHandler);
                }
            }
        }

        public override void Travel(TravelSelectionDataElement travelSelectionDataElement)
        {
            // Travel always leads to the performance shop of the destination country carried by
            // the selected element.
            UniqueId countryUid = travelSelectionDataElement.CountryUidToTravelTo;
            PerformanceShopStarterHelper.StartGameMode(in countryUid);
        }
    }
}
