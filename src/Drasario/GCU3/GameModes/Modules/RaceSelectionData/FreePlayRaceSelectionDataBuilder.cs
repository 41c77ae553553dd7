/*
 * Turns the race catalog into scrollable free-play race pages. Build walks every race mode in
 * GCU3GameManagerProxy.RaceModesList, or only the forced one, and asks TryBuildPage for that
 * mode's pages, which it appends in mode order. TryBuildPage filters the configured race ids down
 * to that mode and groups them into anatomy sections with SplitRaceByAnatomy. Within each section
 * it groups and orders the races by country with SplitAndSortRacesByCountry, then drops each race
 * into the page of its track topology's country. Country pages are created anew for each mode, so
 * with two modes the same country can yield two pages, and the builder keeps no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drasario.Core.Game;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.GameModes.Common;
using Drasario.GCU3.GameModes.Modules.ScrollableItemsData;
using Drasario.GCU3.Vehicle;
using Drasario.Core;

namespace Drasario.GCU3.GameModes.Modules.RaceSelectionData
{
    /// <summary>
    /// Builds free-play race lists: one page per country, each split into anatomy sections
    /// (highway, loop, sprint) in the configured order.
    /// </summary>
    public class FreePlayRaceSelectionDataBuilder : IRaceSelectionDataBuilder
    {
        /// <inheritdoc/>
        public ScrollableItemsData.ScrollableItemsData Build(in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList, in ProjectSpecificGameMode? forcedRaceMode = null)
        {
            // Catalog data and settings are read once here and passed down, though TryBuildPage
            // still fetches the settings and its other catalogs itself on each call.
            RacesCatalogData racesCatalogData = DatabaseManager.Instance.GetCatalog<RacesCatalog>().Data;
            FreePlayRaceListSettings freePlayRaceListSettings = DatabaseManager.Instance.GetScriptableObject<FreePlayRaceListSettings>();
            // Built once per Build call and reused for the pages of every race mode.
            Dictionary<FreePlayRaceListSettings.RaceAnatomy, LocalizedString> anatomyNameDictionary = freePlayRaceListSettings.ConstructRaceAnatomyNameLocalizedStringDictionary();
            // Only races whose ids appear in this list can be shown; catalog races outside it are
            // ignored, and an id listed twice puts its race on the page twice.
            IReadOnlyList<UniqueId> raceDescriptionUniqueIdsList = freePlayRaceListSettings.RaceDescriptionUniqueIdsList;
            var scrollableItemsData = new ScrollableItemsData.ScrollableItemsData();
            IReadOnlyList<ProjectSpecificGameMode> projectSpecificGameModesList = GCU3GameManagerProxy.RaceModesList;
            int projectSpecificGameModesListCount = projectSpecificGameModesList.Count;
            for (int indexProjectSpecificGameModesList = 0; indexProjectSpecificGameModesList < projectSpecificGameModesListCount; indexProjectSpecificGameModesList++)
            {
                ProjectSpecificGameMode projectSpecificGameMode = projectSpecificGameModesList[indexProjectSpecificGameModesList];
                // With a forced mode, only that mode is built; otherwise every race mode adds its
                // pages.
                if (forcedRaceMode.HasValue && forcedRaceMode.Value != projectSpecificGameMode)
                    continue;
                // A false result means the mode has no matching race; nothing is added and the
                // loop moves on to the next mode.
                if (TryBuildPage(in racesCatalogData, in anatomyNameDictionary, in raceDescriptionUniqueIdsList, in projectSpecificGameMode, out List<ScrollableItemsDataPage> pages))
                {
                    foreach (var page in pages)
                        scrollableItemsData.AddPage(in page);
                }
            }
                
            // When no mode yields races, or the forced mode is not in RaceModesList, the result
            // holds no pages.
            return scrollableItemsData;
        }

        private bool TryBuildPage(in RacesCatalogData racesCatalogData, in Dictionary<FreePlayRaceListSettings.RaceAnatomy, LocalizedString> anatomyNameDictionary,
            in IReadOnlyList<UniqueId> raceDescriptionUniqueIdsList, in ProjectSpecificGameMode projectSpecificGameMode, out List<ScrollableItemsDataPage> pages)
        {
            FreePlayRaceListSettings freePlayRaceListSettings = DatabaseManager.Instance.GetScriptableObject<FreePlayRaceListSettings>();
            // Only this mode's races remain here, still in the order of the configured id list.
            IReadOnlyList<RaceDescription> raceDescriptionsList = ConstructRaceDescriptionsForRaceMode(racesCatalogData, in raceDescriptionUniqueIdsList, in projectSpecificGameMode);
            TracksCatalog tracksCatalog = DatabaseManager.Instance.GetCatalog<TracksCatalog>();
            TopologiesCatalog topologiesCatalog = DatabaseManager.Instance.GetCatalog<TopologiesCatalog>();
            CountryCatalog countryCatalog = DatabaseManager.Instance.GetCatalog<CountryCatalog>();
            var pageByCountryUidsDictionary = new Dictionary<UniqueId, ScrollableItemsDataPage>();
            // Every catalog country gets a page up front so any race can find its page; pages left
            // empty are dropped at the end.
            foreach (var country in  countryCatalog.Data.Descriptions)
            {
                string countryNameIdentifier = country.Name.Identifier;
                IPageData localizedTitlePageData = new LocalizedTitlePageData(in countryNameIdentifier);
                // Pages are keyed by country UniqueId, so a UniqueId that appears twice in the
                // country catalog makes Add throw ArgumentException.
                pageByCountryUidsDictionary.Add(country.UniqueId, new ScrollableItemsDataPage(in localizedTitlePageData));
            }
            
            // A mode with no races yields no pages at all.
            if(raceDescriptionsList.Count <= 0)
            {
                // Pages is set to null on this path, so callers must check the return value before
                // reading it.
                pages = null;
                return false;
            }
            IReadOnlyList<FreePlayRaceListSettings.RaceAnatomy> raceAnatomiesOrderList = freePlayRaceListSettings.RaceAnatomiesOrderList;
            // Sections come back in the configured anatomy order, each already sorted by track
            // name; for example, with the order [Highway, Sprint] and only sprint races, just a
            // Sprint section exists.
            List<RaceListForAnatomy> sortedRaceListForAnatomies = SplitRaceByAnatomy(in raceDescriptionsList, in raceAnatomiesOrderList);
            foreach (RaceListForAnatomy raceListForAnatomy in sortedRaceListForAnatomies)
            {
                // Every country page gets each section header, even when it has no race in that
                // section; a page holding headers only is dropped at the end.
                foreach (ScrollableItemsDataPage scrollableItemsDataPage in pageByCountryUidsDictionary.Values)
                {
                    // Indexing throws KeyNotFoundException when the section's anatomy has no entry
                    // in the name dictionary; a new separator is made for each page rather than
                    // shared between pages.
                    IDataElement sectionSeparatorItemData = new SeparatorDataElement(anatomyNameDictionary[raceListForAnatomy.RaceAnatomy].Identifier, isTall:true);
                    scrollableItemsDataPage.AddElement(in sectionSeparatorItemData);
                }

                // Races are placed section by section, so on each page a section's races follow
                // the header added just above, and the next section's headers come only after all
                // of them.
                IReadOnlyList<RaceDescription> countryRaceDescriptionsList = raceListForAnatomy.RaceDescriptionsList;
                IReadOnlyList<UniqueId> countryOrderList = freePlayRaceListSettings.CountriesOrderList;
                // Races whose country cannot be found, or whose country is not in the order list,
                // are left out here.
                List<List<RaceDescription>> raceDescriptionsSortedByCountryList = SplitAndSortRacesByCountry(in countryRaceDescriptionsList, in countryOrderList);
                // Groups arrive in CountriesOrderList order and each is sorted by track name,
                // which fixes the order of races within a section on each page.
                foreach (List<RaceDescription> raceDescriptions in raceDescriptionsSortedByCountryList)
                {
                    foreach (RaceDescription raceDescription in raceDescriptions)
                    {
                        // The target page is found through the track, then its topology, then the
                        // topology's country; this lookup, not the country grouping above, decides
                        // which page receives the race.
                        TrackDescription trackDescription = tracksCatalog.GetDescription(raceDescription.TrackUID);
                        TopologyDescription topologyDescription = topologiesCatalog.GetDescription(trackDescription.Topology);
                        // Throws if a track's topology names a country absent from the country
                        // catalog.
                        ScrollableItemsDataPage scrollableItemsDataPageByCountry = pageByCountryUidsDictionary[topologyDescription.CountryUniqueId];
                        IDataElement scrollableItemRaceSelectionData = new RaceSelectionDataElement(
                            raceDescription, UniqueId.Invalid, false, true, String.Empty,String.Empty,true, false, false);
                        scrollableItemsDataPageByCountry.AddElement(in scrollableItemRaceSelectionData);
                    }
                }
            }

            pages = new List<ScrollableItemsDataPage>();
            foreach (ScrollableItemsDataPage scrollableItemsDataPage in pageByCountryUidsDictionary.Values)
            {
                // Only pages with at least one race are returned; pages follow the dictionary
                // order, not CountriesOrderList.
                if (scrollableItemsDataPage.ElementsList.Any(element => element is RaceSelectionDataElement))
                {
                    pages.Add(scrollableItemsDataPage);
                }
            }
            // True even when every page was filtered out, for instance when all races fell in
            // anatomies or countries absent from the order lists, so pages can be empty here.
            return true;
        }
        
        /// <summary>
        /// Keeps only configured races of the given mode; unknown ids and races without a mode
        /// setup are logged and skipped.
        /// </summary>
        private static IReadOnlyList<RaceDescription> ConstructRaceDescriptionsForRaceMode(RacesCatalogData racesCatalogData, in IReadOnlyList<UniqueId> raceDescriptionUniqueIdsList, 
            in ProjectSpecificGameMode projectSpecificGameMode)
        {
            var raceDescriptionsList = new List<RaceDescription>();
            int raceDescriptionUniqueIdsListCount = raceDescriptionUniqueIdsList.Count;
            for (int indexRaceDescriptionUniqueId = 0; indexRaceDescriptionUniqueId < raceDescriptionUniqueIdsListCount; indexRaceDescriptionUniqueId++)
            {
                UniqueId raceDescriptionUniqueId = raceDescriptionUniqueIdsList[indexRaceDescriptionUniqueId];
                RaceDescription raceDescription = racesCatalogData.GetDescription(raceDescriptionUniqueId);
                if(raceDescription is null)
                {
                    Drasario.Common.IDrasarioLogger.LogError<GCU3Tags.UI>("No RaceDescription for UniqueId " + raceDescriptionUniqueId);
                    continue;
                }
                if(raceDescription.RaceModeSetup is null)
                {
                    Drasario.Common.IDrasarioLogger.LogError<GCU3Tags.UI>("Race " + raceDescription.RaceName+ " have no RaceModeSetup");
                    continue;
                }
                // The mode check reads the race's own RaceModeSetup, while the anatomy is read
                // from RaceSetup.RaceModeSetup, so a race can pass here and still be dropped
                // later.
                if (raceDescription.RaceModeSetup.GameMode == projectSpecificGameMode)
                {
                    raceDescriptionsList.Add(raceDescription);
                }
            }

            return raceDescriptionsList;
        }

        private static List<List<RaceDescription>> SplitAndSortRacesByCountry(in IReadOnlyList<RaceDescription> raceDescriptionsList, in IReadOnlyList<UniqueId> countryOrderList)
        {
            var raceDescriptionsSortedByCountryList = new List<List<RaceDescription>>();
            // Collects each country's races in input order before they are arranged by the country
            // order list.
            var raceDescriptionsSortedByCountryDictionary = new Dictionary<UniqueId,List<RaceDescription>>();
            int raceDescriptionsListCount = raceDescriptionsList.Count;
            for (int indexRaceDescription = 0; indexRaceDescription < raceDescriptionsListCount; indexRaceDescription++)
            {
                RaceDescription raceDescription = raceDescriptionsList[indexRaceDescription];
                UniqueId trackUniqueId = raceDescription.TrackUID;
                // Grouping is by the track's country; a race is skipped when its track has no
                // country.
                if(GCU3TrackHelper.TryGetTrackCountryUniqueId(in trackUniqueId, out UniqueId countryUniqueId))
                {
                    if (!raceDescriptionsSortedByCountryDictionary.ContainsKey(countryUniqueId))
                    {
                        raceDescriptionsSortedByCountryDictionary.Add(countryUniqueId, new List<RaceDescription>());
                    }
                    raceDescriptionsSortedByCountryDictionary[countryUniqueId].Add(raceDescription);
                }
            }
            // Only countries named in the order list are output, in that list's order; a country
            // id listed twice adds its group twice, so its races appear twice.
            int countryOrderListCount = countryOrderList.Count;
            for (int indexCountryOrder = 0; indexCountryOrder < countryOrderListCount; indexCountryOrder++)
            {
                UniqueId countryUniqueId = countryOrderList[indexCountryOrder];
                if (raceDescriptionsSortedByCountryDictionary.ContainsKey(countryUniqueId))
                {
                    raceDescriptionsSortedByCountryList.Add(raceDescriptionsSortedByCountryDictionary[countryUniqueId]);
                    // Sorting after adding works because the list is held by reference; each
                    // country group ends up ordered by track name.
                    raceDescriptionsSortedByCountryDictionary[countryUniqueId].Sort(GCU3TrackHelper.TrackNameFromRaceDescriptionComparerInstance);
                }
            }

            // Example: with races in countries X and Y and the order list [Y], one group is
            // returned holding Y's races sorted by track name, and X's races are gone.
            return raceDescriptionsSortedByCountryList;
        }
        
        private static List<RaceListForAnatomy> SplitRaceByAnatomy(in IReadOnlyList<RaceDescription> raceDescriptionsList, in IReadOnlyList<FreePlayRaceListSettings.RaceAnatomy> raceAnatomiesOrderList)
        {
            var raceListForAnatomies = new List<RaceListForAnatomy>();
            // Races are bucketed by anatomy in input order; each bucket is sorted only once it is
            // added to the result.
            var dictionaryRaceByAnatomy = new Dictionary<FreePlayRaceListSettings.RaceAnatomy, List<RaceDescription>>();
            int raceDescriptionsListCount = raceDescriptionsList.Count;
            for (int indexRaceDescription = 0; indexRaceDescription < raceDescriptionsListCount; indexRaceDescription++)
            {
                RaceDescription raceDescription = raceDescriptionsList[indexRaceDescription];
                // A race with no race setup or mode setup gets no anatomy and is dropped.
                if(TryGetRaceAnatomy(in raceDescription, out FreePlayRaceListSettings.RaceAnatomy? raceAnatomy))
                {
                    if (!dictionaryRaceByAnatomy.ContainsKey(raceAnatomy.Value))
                    {
                        dictionaryRaceByAnatomy.Add(raceAnatomy.Value, new List<RaceDescription>());
                    }
                    dictionaryRaceByAnatomy[raceAnatomy.Value].Add(raceDescription);
                }
            }
            int raceAnatomiesOrderListCount = raceAnatomiesOrderList.Count;
            for (int indexRaceAnatomyOrder = 0; indexRaceAnatomyOrder < raceAnatomiesOrderListCount; indexRaceAnatomyOrder++)
            {
                // A duplicated anatomy in the order list adds the same shared list twice, giving
                // two sections with identical races.
                FreePlayRaceListSettings.RaceAnatomy raceAnatomy = raceAnatomiesOrderList[indexRaceAnatomyOrder];
                // An anatomy missing from the order list is never shown, even if it has races.
                if (dictionaryRaceByAnatomy.ContainsKey(raceAnatomy))
                {
                    // The wrapper holds the bucket list itself, so the Sort on the next line also
                    // reorders the wrapper's races.
                    raceListForAnatomies.Add(new RaceListForAnatomy(in raceAnatomy, dictionaryRaceByAnatomy[raceAnatomy]));
                    dictionaryRaceByAnatomy[raceAnatomy].Sort(GCU3TrackHelper.TrackNameFromRaceDescriptionComparerInstance);
                }
            }
            return raceListForAnatomies;
        }

        private static bool TryGetRaceAnatomy(in RaceDescription raceDescription, out FreePlayRaceListSettings.RaceAnatomy? raceAnatomy)
        {
            // The anatomy is read from RaceSetup's mode setup; if either of them is null, the race
            // cannot be classified.
            RaceSetup raceSetup = raceDescription.RaceSetup;
            if(raceSetup == null)
            {
                raceAnatomy = null;
                return false;
            }
            IRaceModeSetup raceModeSetup = raceSetup.RaceModeSetup;
            if (raceModeSetup is null)
            {
                raceAnatomy = null;
                return false;
            }
            // Highway traffic wins over looping: a looping track with traffic counts as Highway,
            // and anything else is Sprint.
            if (raceModeSetup.EnableHighwayTraffic)
            {
                raceAnatomy = FreePlayRaceListSettings.RaceAnatomy.Highway;
                return true;
            }
            else if (GCU3TrackHelper.IsTrackCanLoop(raceDescription.TrackUID))
            {
                raceAnatomy = FreePlayRaceListSettings.RaceAnatomy.Loop;
                return true;
            }

            raceAnatomy = FreePlayRaceListSettings.RaceAnatomy.Sprint;
            return true;
        }
        
        /// <summary>
        /// Holds one anatomy and its races; the list is shared with the caller, not copied.
        /// </summary>
        private class RaceListForAnatomy
        {
            #region Fields

            /// <summary>
            /// Both defaults are overwritten by the class's only constructor, so they never show.
            /// </summary>
            private FreePlayRaceListSettings.RaceAnatomy _raceAnatomy = FreePlayRaceListSettings.RaceAnatomy.Sprint;
            private List<RaceDescription> _raceDescriptionsList = new List<RaceDescription>();

            #endregion

            #region Properties

            /// <summary>
            /// <see cref="_raceAnatomy"/>.
            /// </summary>
            public FreePlayRaceListSettings.RaceAnatomy RaceAnatomy => _raceAnatomy;
            
            /// <summary>
            /// <see cref="_raceDescriptionsList"/>.
            /// </summary>
            public IReadOnlyList<RaceDescription> RaceDescriptionsList => _raceDescriptionsList;

            #endregion

            /// <summary>
            /// The in modifier on a reference type only passes the reference read-only; the list
            /// itself is still stored and shared with the caller.
            /// </summary>
            public RaceListForAnatomy(in FreePlayRaceListSettings.RaceAnatomy raceAnatomy, in List<RaceDescription> raceDescriptionList)
            {
                _raceAnatomy = raceAnatomy;
                _raceDescriptionsList = raceDescriptionList;
            }
        }
    }
}
