/*
 * Builds the career race-selection list for one country as a single scrollable page. The page
 * holds up to four sections, each headed by a separator, in this order: next-chapter/travel
 * buttons, the current mandatory story race, optional races, and mandatory races already done this
 * chapter. Story state comes from the main book's current chapter. Races are kept only when their
 * track's topology belongs to the country given at construction, which is resolved through the
 * tracks catalog and then the topologies catalog.
 */
using Drasario.Core;
using System.Collections.Generic;
using Drasario.GCU3.Vehicle;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.GCU3.PlayGo;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    /// <summary>
    /// Holds the country and the two default tooltip texts; each `Build` call reads story and
    /// catalog state fresh, so a builder can be reused until the country changes.
    /// </summary>
    public class CareerRaceSelectionDataBuilder : IRaceSelectionDataBuilder
    {
        /// <summary>
        /// Separator keys that head each section of the page.
        /// </summary>
        private static readonly string SEPARATOR_NAME_TRAVEL = "RACEINFO_TRAVEL";
        private static readonly string SEPARATOR_NAME_STORY = "RACEINFO_STORY";
        private static readonly string SEPARATOR_NAME_OTHER = "RACEINFO_OTHERS";
        private static readonly string SEPARATOR_NAME_STORY_DONE = "RACEINFO_DONE";

        /// <summary>
        /// Country that races must belong to; compared against a topology's `CountryUniqueId`.
        /// </summary>
        private UniqueId _countryUniqueId = UniqueId.Invalid;
        /// <summary>
        /// Fallback tooltip for the mandatory race when its vehicle requirements give no
        /// restriction tooltip.
        /// </summary>
        private string _mandatoryRaceToolTipText = string.Empty;
        /// <summary>
        /// Fallback tooltip for optional races, used the same way.
        /// </summary>
        private string _optionalRaceToolTipText = string.Empty;

        public CareerRaceSelectionDataBuilder(in UniqueId countryUniqueId, in string mandatoryRaceToolTipText, in string optionalRaceToolTipText)
        {
            _countryUniqueId = countryUniqueId;
            _mandatoryRaceToolTipText = mandatoryRaceToolTipText;
            _optionalRaceToolTipText = optionalRaceToolTipText;
        }

        /// <summary>
        /// `forcedGameMode` is not read here.
        /// </summary>
        public ScrollableItemsData.ScrollableItemsData Build(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in ProjectSpecificGameMode? forcedGameMode = null)
        {
            ScrollableItemsData.ScrollableItemsData raceSelectionData = new ScrollableItemsData.ScrollableItemsData();
            ScrollableItemsDataPage page = new ScrollableItemsDataPage();
            // The page is registered before any elements are added, so an early return still
            // yields one empty page.
            raceSelectionData.AddPage(in page);

            UniqueId mainBook = GCU3StoryProgressionHelper.GetMainBookUniqueId();
            BookDescription data = default;
            // If the main book or its current chapter can't be resolved, the result is the data
            // with an empty page and no sections.
            if (!IBuildableCatalog<StoryCatalog, StoryCatalogData, BookDescription>.TryRetrieveDescription(in mainBook, out data)
                || !GCU3StoryProgressionHelper.TryGetCurrentChapterDescription(in mainBook, out ChapterDescription chapter))
            {
                return raceSelectionData;
            }

            GCU3StoryProgressionHelper.GetCurrentEvents(mainBook, out EventDescription? mandatoryEvent, out List<OptionalEventDescription> optionalEvents);
            GCU3StoryProgressionHelper.GetMandatoryEventsDoneInCurrentChapter(mainBook, out List<EventDescription> mandatoryEventsDone);
            // Null when the chapter's performance-shop availability is some other kind, which
            // hides the travel button.
            MainAndExtraPerformanceShops? mainAndExtraPerformanceShops = chapter.ChapterPerformanceShopAvailability as MainAndExtraPerformanceShops;

            // The next-chapter button appears only when no mandatory event is pending and the
            // chapter is not the book's infinite chapter. For example, a finished chapter 3 that
            // isn't infinite shows it, and the infinite chapter never does.
            bool showGoToNextChapterButton = mandatoryEvent == null && chapter.UniqueId != data.InfiniteChapter.UniqueId;
            bool showTravelButton = mainAndExtraPerformanceShops != null;
            if (showGoToNextChapterButton || showTravelButton)
            {
                ScrollableItemsDataPage mainEventTravelPage = page;
                mainEventTravelPage.AddElement(new SeparatorDataElement(in SEPARATOR_NAME_TRAVEL, true));

                if (showGoToNextChapterButton)
                {
                    // The button is enabled only once the PlayGo manager exists and reports
                    // finished. Its tooltip key comes from the same manager, or is empty when
                    // there is no instance.
                    bool isEnabled = PlayGoManager.HasInstance && PlayGoManager.Instance.IsFinished();
                    string key = PlayGoManager.HasInstance ? PlayGoManager.Instance.LocalizationKey : string.Empty;
                    mainEventTravelPage.AddElement(new NextChapterSelectionDataElement(chapter.GoToNextChapterLocalizedString.Identifier, isEnabled, key));
                }

                if (showTravelButton)
                {
                    // Without a country configuration the travel element is skipped and an error
                    // is logged, but the travel separator has already been added.
                    if (IConfigurationBuildableCatalog<CountryCatalog, CountryCatalogData, CountryDescription, CountryConfigurationDescription>
                        .TryRetrieveConfiguration(out CountryConfigurationDescription configurationDescription))
                    {
                        UniqueId otherUid = GetOtherCountryUid(_countryUniqueId, configurationDescription);
                        // The travel element reuses the chapter's go-to-next-chapter string as its
                        // title, and its destination may be `UniqueId.Invalid` (see
                        // `GetOtherCountryUid`).
                        mainEventTravelPage.AddElement(new TravelSelectionDataElement(chapter.GoToNextChapterLocalizedString.Identifier, otherUid));
                    }
                    else
                    {
                        IDrasarioLogger.LogError<GCU3Tags.Passives>("There is no CountryConfigurationDescription !");
                    }
                }
            }


            // A pending mandatory event whose track is in another country gets no section at all.
            if (mandatoryEvent != null
                && IsMandatoryRaceInCorrectCountry(mandatoryEvent)
                )
            {
                ScrollableItemsDataPage mainEventPage = page;
                mainEventPage.AddElement(new SeparatorDataElement(in SEPARATOR_NAME_STORY, true));

                UniqueId mandatoryEventUid = mandatoryEvent.UniqueId;
                // Startability is checked against the vehicles passed in, unlike optional races,
                // which check owned eligible vehicles.
                bool isEnabled = GCU3StoryProgressionHelper.CanStartRace(in mandatoryEventUid, in availableVehiclesList);
                VehicleFilterHelper.TryGetFirstRestrictionToolTip(mandatoryEvent, true, out string restrictionToolTip);
                // A non-empty restriction tooltip wins over the default mandatory tooltip.
                string toolTip = !string.IsNullOrEmpty(restrictionToolTip) ? restrictionToolTip : _mandatoryRaceToolTipText;

                mainEventPage.AddElement(new RaceSelectionDataElement(mandatoryEvent.RaceContext, mandatoryEventUid, true, isEnabled, mandatoryEvent.LocalizedName?.Text ?? string.Empty, toolTip));
            }

            // Filtering happens before counting, so the "others" separator appears only if at
            // least one optional race is in this country.
            optionalEvents = FilterOptionalRacesInCorrectCountry(optionalEvents);
            int numberOfOptionalRace = optionalEvents.Count;
            if (numberOfOptionalRace > 0)
            {
                ScrollableItemsDataPage optionalEventPage = page;
                optionalEventPage.AddElement(new SeparatorDataElement(in SEPARATOR_NAME_OTHER, true));

                for (int i = 0; i < numberOfOptionalRace; i++)
                {
                    EventDescription optionalEvent = optionalEvents[i];
                    IVehicleFilter vehicleFilter = optionalEvent.VehicleRequirements;
                    // Optional races are enabled only when the player owns a vehicle that passes
                    // the event's filter.
                    bool isEnabled = VehicleFilterHelper.OwnEligibleVehicle(vehicleFilter);

                    bool showFinishedUI = false;
                    UniqueId optionalEventUid = optionalEvent.UniqueId;
                    // A failed completion lookup leaves the finished marker off, the same as not
                    // completed.
                    if (GCU3StoryProgressionHelper.TryIsEventCompleted(in optionalEventUid, out bool isCompleted))
                    {
                        showFinishedUI = isCompleted;
                    }

                    VehicleFilterHelper.TryGetFirstRestrictionToolTip(optionalEvent, true, out string restrictionToolTip);
                    string toolTip = !string.IsNullOrEmpty(restrictionToolTip) ? restrictionToolTip : _optionalRaceToolTipText;
                    optionalEventPage.AddElement(new RaceSelectionDataElement(optionalEvent.RaceContext, optionalEvent.UniqueId, false, isEnabled, optionalEvent.LocalizedName?.Text ?? string.Empty, toolTip, showFinishedUI: showFinishedUI));
                }
            }

            int numberOfMandatoryDone = mandatoryEventsDone.Count;
            if(numberOfMandatoryDone > 0)
            {
                ScrollableItemsDataPage mandatoryDonePage = page;
                mandatoryDonePage.AddElement(new SeparatorDataElement(in SEPARATOR_NAME_STORY_DONE, true));

                for (int i = 0; i < numberOfMandatoryDone; i++)
                {
                    EventDescription mandatoryDone = mandatoryEventsDone[i];
                    // Completed mandatory races are listed as main events that can't be started
                    // (so they render as negative buttons), are flagged disabled, and have no
                    // tooltip.
                    mandatoryDonePage.AddElement(new RaceSelectionDataElement(mandatoryDone.RaceContext, mandatoryDone.UniqueId, true, false, mandatoryDone.LocalizedName?.Text ?? string.Empty, "", disabled: true));
                }
            }
            return raceSelectionData;
        }

        /// <summary>
        /// Returns a new list holding, in input order, the events whose track and topology both
        /// resolve and whose topology country matches `_countryUniqueId`. Events with unknown
        /// tracks or topologies are dropped, and an empty input gives an empty list.
        /// </summary>
        private List<OptionalEventDescription> FilterOptionalRacesInCorrectCountry(List<OptionalEventDescription> eventDescriptions)
        {
            List<OptionalEventDescription> correctEventDescription = new List<OptionalEventDescription>();
            TrackDescription trackDescription = default;
            TopologyDescription topologyDescription = default;

            foreach (OptionalEventDescription eventDescription in eventDescriptions)
            {
                UniqueId trackId = eventDescription.RaceContext.TrackUID;
                if (IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(in trackId, out trackDescription))
                {
                    UniqueId topologyId = trackDescription.Topology;
                    if (IBuildableCatalog<TopologiesCatalog, TopologiesCatalogData, TopologyDescription>.TryRetrieveDescription(in topologyId, out topologyDescription)
                        && topologyDescription.CountryUniqueId == _countryUniqueId)
                    {
                        correctEventDescription.Add(eventDescription);
                    }
                }
            }
            return correctEventDescription;
        }

        /// <summary>
        /// Same track → topology → country check as the optional filter, applied to one event. A
        /// failed lookup at either step counts as not in this country.
        /// </summary>
        private bool IsMandatoryRaceInCorrectCountry(EventDescription eventDescription)
        {
            TrackDescription trackDescription = default;
            TopologyDescription topologyDescription = default;
            UniqueId trackId = eventDescription.RaceContext.TrackUID;
            if (IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(in trackId, out trackDescription))
            {
                UniqueId topologyId = trackDescription.Topology;
                if (IBuildableCatalog<TopologiesCatalog, TopologiesCatalogData, TopologyDescription>.TryRetrieveDescription(in topologyId, out topologyDescription))
                {
                    return topologyDescription.CountryUniqueId == _countryUniqueId;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps between the configuration's France and Japan country ids in both directions. For
        /// example, the France id yields the Japan id. Any other country, including
        /// `UniqueId.Invalid`, yields `UniqueId.Invalid`.
        /// </summary>
        private UniqueId GetOtherCountryUid(UniqueId current, CountryConfigurationDescription config)
        {
            if (current == config.FranceCountryDescriptionUid)
            {
                return config.JapanCountryDescriptionUid;
            }
            else if (current == config.JapanCountryDescriptionUid)
            {
                return config.FranceCountryDescriptionUid;
            }
            return UniqueId.Invalid;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the public `Build`.
        /// </summary>
        ScrollableItemsData.ScrollableItemsData IRaceSelectionDataBuilder.Build(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in ProjectSpecificGameMode? forcedRaceMode)
        {
            return Build(in availableVehiclesList, in forcedRaceMode);
        }
    }
}
