/*
 * Answers story-progress questions by pairing the player's saved progression (books holding
 * chapters holding events, read from the story save module) with the story catalog's descriptions
 * for the same unique ids. Most queries walk the saved books to find the chapter that holds an
 * event, or a book's current chapter, then look up the matching catalog description to read its
 * mandatory and optional events. The populate methods reset the saved progression and rebuild it
 * from the catalog before unlocking up to a target point, and every mutating path ends by
 * persisting through SaveStoryProgression. The performance shop helpers resolve the main book's
 * current chapter and check shop availability against the country of the active game mode.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.Race;
using Drasario.GCU3.Save;
using Drasario.GCU3.Vehicle;

namespace Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story
{
    public static class GCU3StoryProgressionHelper
    {
        /// <summary>
        /// Reads the progression data held by the save module; the methods below change what it
        /// returns (completing events, resetting, unlocking) and then persist those changes through
        /// SaveStoryProgression.
        /// </summary>
        public static GCU3StoryProgressionSaveData GetStoryProgressionSaveData()
        {
            return GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>()
                .StoryProgressionSaveData;
        }

        /// <summary>
        /// Persists through the same save module, and the result is TrySave's success flag.
        /// </summary>
        public static async Task<bool> SaveStoryProgression()
        {
            var storyStoryProgressionModule = GCU3SaveStrategy.Instance
                .GetModule<GCU3StoryProgressionSaveModule>();
            return await storyStoryProgressionModule.TrySave();
        }

        /// <summary>
        /// Scans every catalog book, its regular chapters first and then its infinite chapter. The
        /// loop does not stop on a match, so if the uid appears more than once the last hit wins:
        /// an infinite-chapter hit overrides a regular chapter of the same book, and later books
        /// override earlier ones.
        /// </summary>
        public static void GetEventAndParentsDescription(UniqueId eventUid, out BookDescription bookDescription,
            out ChapterDescription chapterDescription, out EventDescription eventDescription)
        {
            // All three outputs start as null, so an event found in no chapter leaves every one of
            // them null.
            bookDescription = null;
            chapterDescription = null;
            eventDescription = null;
            var storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            List<BookDescription> descriptions = storyCatalogData.Descriptions;
            foreach (BookDescription desc in descriptions)
            {
                foreach (ChapterDescription chapterDesc in desc.Chapters)
                {
                    if (chapterDesc.TryGetEventDescription(eventUid, true, out EventDescription eventDesc))
                    {
                        bookDescription = desc;
                        chapterDescription = chapterDesc;
                        eventDescription = eventDesc;
                    }
                }

                if (desc.InfiniteChapter.TryGetEventDescription(eventUid, true, out EventDescription infiniteEventDesc))
                {
                    bookDescription = desc;
                    chapterDescription = desc.InfiniteChapter;
                    eventDescription = infiniteEventDesc;
                }
            }
        }

        /// <summary>
        /// Being async void, callers cannot await this, so the save may finish after control
        /// returns to them. The chained &amp;&amp; conditions short-circuit: the event must resolve
        /// to a saved chapter, that chapter's description, the saved event entry and the event's
        /// description before anything changes.
        /// </summary>
        public static async void CompleteEventAndUnlockNewContent(UniqueId eventUid, bool allowToBeShown = true)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            StoryCatalogData databaseData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;

            foreach (GCU3BookProgressionSaveData currentBookProgressionSaveData in storyProgressionSaveData.Books)
            {
                // The book description is looked up for every saved book, including books that
                // turn out not to hold the event.
                BookDescription bookDescription = databaseData.GetDescription(currentBookProgressionSaveData.UniqueId);

                if (currentBookProgressionSaveData.TryGetChapterProgressionSaveDataFromEventUid(eventUid,
                        out GCU3ChapterProgressionSaveData chapterProgressionSaveData) && bookDescription.TryGetChapterDescription(chapterProgressionSaveData.UniqueId,
                        out ChapterDescription chapterDescription) && chapterProgressionSaveData.TryGetEventProgression(eventUid,
                        out GCU3EventProgressionSaveData currentEventProgressionSaveData) && chapterDescription.TryGetEventDescription(eventUid, true,
                        out EventDescription currentEventDescription))
                {
                    currentEventProgressionSaveData.CompleteEvent();
                    await SaveStoryProgression();
                    // Returning here means at most one saved event entry is completed and saved
                    // per call.
                    return;
                }
            }
        }

        /// <summary>
        /// Uses the same lookup chain as CompleteEventAndUnlockNewContent, without the event
        /// description check. Returns true when a saved entry is found, with isEventCompleted true
        /// only for CompletionState.Completed; any other state gives true and false. Returns false,
        /// with isEventCompleted false, when no saved book holds the event.
        /// </summary>
        public static bool TryIsEventCompleted(in UniqueId eventUid, out bool isEventCompleted)
        {
            isEventCompleted = false;
            GCU3StoryProgressionSaveData saveData = GetStoryProgressionSaveData();
            StoryCatalogData databaseData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            foreach (GCU3BookProgressionSaveData currentBookProgressionSaveData in saveData.Books)
            {
                BookDescription bookDescription = databaseData.GetDescription(currentBookProgressionSaveData.UniqueId);

                if (currentBookProgressionSaveData.TryGetChapterProgressionSaveDataFromEventUid(eventUid,
                        out GCU3ChapterProgressionSaveData chapterProgressionSaveData) && bookDescription.TryGetChapterDescription(chapterProgressionSaveData.UniqueId,
                        out ChapterDescription chapterDescription) && chapterProgressionSaveData.TryGetEventProgression(eventUid,
                        out GCU3EventProgressionSaveData currentEventProgressionSaveData))
                {
                    isEventCompleted = currentEventProgressionSaveData.CompletionState == CompletionState.Completed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads only the catalog, not save data. An event counts as optional when its description
        /// is an OptionalEventDescription; an unknown uid returns false with isEventOptional false.
        /// </summary>
        public static bool TryIsEventOptional(UniqueId eventUid, out bool isEventOptional)
        {
            isEventOptional = false;
            var storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            if (storyCatalogData.TryGetEventDescription(eventUid, out var eventDescription))
            {
                isEventOptional = eventDescription is OptionalEventDescription;
                return true;
            }

            return false;
        }

        /// <summary>
        /// For a book that is not completed, the next mandatory event sits at the index equal to
        /// the done count. Example: with three mandatory events and two done, mandatoryEvent is
        /// MandatoryEvents[2]; with all three done it stays null. A completed book yields no
        /// mandatory event and the infinite chapter's optional events instead.
        /// </summary>
        public static void GetCurrentEvents(UniqueId bookUniqueId, out EventDescription mandatoryEvent,
            out List<OptionalEventDescription> optionalEvents)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            StoryCatalogData storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            mandatoryEvent = null;
            // Starting from an empty list means a book missing from the save, or an unresolved
            // current chapter, still returns a list rather than null.
            optionalEvents = new List<OptionalEventDescription>();

            if (storyProgressionSaveData.TryGetBookProgression(bookUniqueId, out GCU3BookProgressionSaveData book))
            {
                var bookDescription = storyCatalogData.GetDescription(book.UniqueId);
                if (!book.IsCompleted)
                {
                    if (book.TryGetCurrentChapterProgressionSaveData(
                            out GCU3ChapterProgressionSaveData chapterProgression) && bookDescription
                            .TryGetChapterDescription(chapterProgression.UniqueId,
                                out ChapterDescription chapterDescription))
                    {
                        int mandatoryEventsDoneCount = chapterProgression.GetMandatoryEventsDoneCount(chapterDescription);
                        // This bound keeps the index in range once every mandatory event is done.
                        if (mandatoryEventsDoneCount < chapterDescription.MandatoryEvents.Count)
                        {
                            mandatoryEvent = chapterDescription.MandatoryEvents[mandatoryEventsDoneCount];
                        }

                        // Optional events are chosen by how many mandatory events are done, so
                        // they advance along with the mandatory track.
                        optionalEvents = chapterDescription.GetCurrentOptionalEvents(mandatoryEventsDoneCount);
                    }
                }
                else
                {
                    // The infinite chapter is queried with zero, since no mandatory-event count
                    // applies to a completed book.
                    optionalEvents = bookDescription.InfiniteChapter.GetCurrentOptionalEvents(0);
                }
            }
        }
        
        /// <summary>
        /// Collects MandatoryEvents[0] up to the done count, in order. Example: with two done, the
        /// first two entries are returned. A completed or unsaved book gives an empty list. The
        /// done count must not exceed MandatoryEvents.Count, or the indexing fails.
        /// </summary>
        public static void GetMandatoryEventsDoneInCurrentChapter(UniqueId bookUniqueId, out List<EventDescription> mandatoryEvents)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            var storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            mandatoryEvents = new List<EventDescription>();

            if (storyProgressionSaveData.TryGetBookProgression(bookUniqueId, out GCU3BookProgressionSaveData book))
            {
                var bookDescription = storyCatalogData.GetDescription(book.UniqueId);
                if (!book.IsCompleted)
                {
                    if (book.TryGetCurrentChapterProgressionSaveData(
                            out GCU3ChapterProgressionSaveData chapterProgression) && bookDescription
                            .TryGetChapterDescription(chapterProgression.UniqueId,
                                out ChapterDescription chapterDescription))
                    {
                        int mandatoryEventsDoneCount = chapterProgression.GetMandatoryEventsDoneCount(chapterDescription);
                        for(var i = 0; i < mandatoryEventsDoneCount; ++i)
                        {
                            mandatoryEvents.Add(chapterDescription.MandatoryEvents[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like GetCurrentEvents, but it returns the chapter description instead of the optional
        /// events. chapterDescription is passed straight into TryGetChapterDescription, so when the
        /// saved current chapter is found but its description is not, the output is whatever that
        /// lookup assigns. When the saved chapter itself is missing, the output stays null.
        /// </summary>
        public static void GetCurrentChapterAndMandatoryEvent(UniqueId bookUniqueId, out ChapterDescription chapterDescription,
            out EventDescription mandatoryEvent)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            StoryCatalogData storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            mandatoryEvent = null;
            chapterDescription = null;

            if (storyProgressionSaveData.TryGetBookProgression(bookUniqueId, out GCU3BookProgressionSaveData book))
            {
                var bookDescription = storyCatalogData.GetDescription(book.UniqueId);
                if (!book.IsCompleted)
                {
                    if (book.TryGetCurrentChapterProgressionSaveData(
                            out GCU3ChapterProgressionSaveData chapterProgression) && bookDescription
                            .TryGetChapterDescription(chapterProgression.UniqueId, out chapterDescription))
                    {
                        int mandatoryEventsDoneCount =
                            chapterProgression.GetMandatoryEventsDoneCount(chapterDescription);
                        if (mandatoryEventsDoneCount < chapterDescription.MandatoryEvents.Count)
                        {
                            mandatoryEvent = chapterDescription.MandatoryEvents[mandatoryEventsDoneCount];
                        }
                    }
                }
                else
                {
                    // A completed book reports its infinite chapter with no mandatory event.
                    chapterDescription = bookDescription.InfiniteChapter;
                }
            }
        }

        /// <summary>
        /// Returns false only when the book is not in the save. Otherwise it returns true: with the
        /// current chapter's description when the book is unfinished and both lookups succeed, and
        /// with the infinite chapter in every other case, including an unfinished book whose
        /// current chapter cannot be resolved.
        /// </summary>
        public static bool TryGetCurrentChapterDescription(in UniqueId bookUniqueId,
            out ChapterDescription chapterDescription)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            StoryCatalogData storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;


            if (!storyProgressionSaveData.TryGetBookProgression(bookUniqueId, out GCU3BookProgressionSaveData book))
            {
                chapterDescription = null;
                return false;
            }

            var bookDescription = storyCatalogData.GetDescription(book.UniqueId);

            if (!book.IsCompleted && book.TryGetCurrentChapterProgressionSaveData(
                    out GCU3ChapterProgressionSaveData chapterProgression) && bookDescription
                    .TryGetChapterDescription(chapterProgression.UniqueId,
                        out chapterDescription))
            {
                return true;
            }

            // This also replaces whatever value a failed TryGetChapterDescription assigned.
            chapterDescription = bookDescription.InfiniteChapter;
            return true;
        }

        /// <summary>
        /// Compares against the last entry in the saved book's Chapters list. False is returned
        /// both for an unsaved book and for a chapter that is not last, with isChapterLast false in
        /// both cases, so callers cannot tell the two apart from the return value alone.
        /// </summary>
        public static bool TryIsChapterUidLastChapter(in UniqueId bookUniqueId,
            in UniqueId chapterUid, out bool isChapterLast)
        {
            isChapterLast = false;
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            var databaseData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;

            if (!storyProgressionSaveData.TryGetBookProgression(bookUniqueId, out GCU3BookProgressionSaveData book))
            {
                return false;
            }
            
            var currentChaptersCount = book.Chapters.Count;
            // The count check prevents indexing at -1 for a book with no saved chapters.
            if (currentChaptersCount > 0 && book.Chapters[currentChaptersCount - 1].UniqueId == chapterUid)
            {
                isChapterLast = true;
                return true;
            }

            return false;
        }

        /// <summary>
        /// The main book is the first saved book, so this requires Books to hold at least one
        /// entry. Every performance shop helper below depends on it.
        /// </summary>
        public static UniqueId GetMainBookUniqueId()
        {
            return GCU3SaveStrategy.Instance.GetModule<GCU3StoryProgressionSaveModule>().StoryProgressionSaveData
                .Books[0].UniqueId;
        }

        /// <summary>
        /// The event must exist in the catalog; otherwise the book and chapter descriptions stay
        /// null and dereferencing their UniqueId fails.
        /// </summary>
        public static async Task PopulateProgressionSaveDataFromSpecificValues(UniqueId destinationMandatoryEventUid)
        {
            GetEventAndParentsDescription(destinationMandatoryEventUid, out BookDescription bookDescription,
                out ChapterDescription chapterDescription, out EventDescription _);
            await PopulateProgressionSaveDataFromSpecificValues(bookDescription.UniqueId, chapterDescription.UniqueId,
                destinationMandatoryEventUid);
        }

        /// <summary>
        /// Rebuilds the whole progression from the catalog first, discarding previous progress,
        /// because a rebuild afterwards would erase the unlock. If the destination chapter resolves
        /// within the book, the book is unlocked up to that chapter and event. Otherwise the whole
        /// book is completed, and the result is saved again.
        /// </summary>
        public static async Task PopulateProgressionSaveDataFromSpecificValues(UniqueId destinationBookUid,
            UniqueId destinationChapterUid, UniqueId destinationMandatoryEventUid)
        {
            var progressionSaveData = GetStoryProgressionSaveData();
            StoryCatalogData storyCatalogData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;

            await PopulateProgressionSaveDataFromStoryCatalog(progressionSaveData, storyCatalogData.Descriptions);
            BookDescription targetBook = storyCatalogData.GetDescription(destinationBookUid);
            if (progressionSaveData.TryGetBookProgression(targetBook.UniqueId, out GCU3BookProgressionSaveData book))
            {
                if (targetBook.TryGetChapterDescription(destinationChapterUid, out ChapterDescription _))
                {
                    book.UnlockBookUpToSpecificChapter(targetBook, destinationChapterUid,
                        destinationMandatoryEventUid);
                }
                else
                {
                    // Any chapter uid the book's lookup does not resolve leads here, so the whole
                    // target book is marked complete rather than partially unlocked.
                    book.CompleteBook(targetBook);
                }
            }

            await SaveStoryProgression();
        }

        /// <summary>
        /// Resets the progression, then mirrors the catalog: one book entry per book description,
        /// one chapter entry per regular chapter with an entry for each of its events, and an
        /// infinite-chapter entry attached through the InfiniteChapter property instead of
        /// TryAddChapterProgression. The results of the TryAdd calls are not checked.
        /// </summary>
        public static async Task PopulateProgressionSaveDataFromStoryCatalog(
            GCU3StoryProgressionSaveData progressionSaveData, List<BookDescription> bookDescriptions)
        {
            progressionSaveData.Reset();
            foreach (BookDescription bookDescription in bookDescriptions)
            {
                GCU3BookProgressionSaveData bookProgressionSaveData = new(bookDescription.UniqueId);

                foreach (ChapterDescription chapter in bookDescription.Chapters)
                {
                    GCU3ChapterProgressionSaveData chapterProgressionSaveData = new(chapter.UniqueId);
                    PopulateEventsInChapter(chapterProgressionSaveData, chapter);
                    bookProgressionSaveData.TryAddChapterProgression(chapterProgressionSaveData);
                }

                GCU3ChapterProgressionSaveData infiniteChapterProgressionSaveData =
                    new(bookDescription.InfiniteChapter.UniqueId);
                PopulateEventsInChapter(infiniteChapterProgressionSaveData, bookDescription.InfiniteChapter);
                bookProgressionSaveData.InfiniteChapter = infiniteChapterProgressionSaveData;

                progressionSaveData.TryAddBookProgression(bookProgressionSaveData);
            }

            // Subscribing only after every book is added lets the subscription cover the fully
            // built tree, and saving follows so the rebuilt state is persisted.
            progressionSaveData.SubscribeToChaptersEvents();
            await SaveStoryProgression();
        }

        /// <summary>
        /// Creates one event progression per description from GenerateStoryEventArray(true, true)
        /// and adds it to the chapter entry.
        /// </summary>
        private static void PopulateEventsInChapter(GCU3ChapterProgressionSaveData chapterProgression,
            ChapterDescription chapter)
        {
            foreach (EventDescription eventDescription in chapter.GenerateStoryEventArray(true, true))
            {
                GCU3EventProgressionSaveData eventProgressionSaveData = new(eventDescription.UniqueId);
                chapterProgression.TryAddEventProgression(eventProgressionSaveData);
            }
        }

        /// <summary>
        /// A null vehicle list returns false. An invalid uid, an event missing from the catalog, or
        /// an event without VehicleRequirements returns true, since there is nothing to check.
        /// Otherwise it returns true at the first non-null vehicle that passes IsEligible. Example:
        /// [null, eligible car] gives true, and an empty list gives false.
        /// </summary>
        public static bool CanStartRace(in UniqueId eventUniqueId, in IReadOnlyList<GCU3VehicleSaveData> availableVehiclesList)
        {
            if (availableVehiclesList == null)
            {
                return false;
            }

            var databaseData = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;

            if (eventUniqueId == UniqueId.Invalid || !databaseData.TryGetEventDescription(eventUniqueId, out var eventDescription))
            {
                return true;
            }

            var vehicleFilter = eventDescription.VehicleRequirements;
            if (vehicleFilter == null)
            {
                return true;
            }

            var vehiclesListCount = availableVehiclesList.Count;
            for (var index = 0; index < vehiclesListCount; ++index)
            {
                GCU3VehicleSaveData currentVehicleSave = availableVehiclesList[index];
                if (currentVehicleSave == null)
                {
                    continue;
                }

                if (vehicleFilter.IsEligible(currentVehicleSave))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Searches only the regular chapters of each saved book, in order, skipping null books and
        /// chapters. The first uid match decides the result, and infinite chapters are never
        /// matched. Missing save data or no match returns false with isChapterCompleted false.
        /// </summary>
        public static bool TryIsChapterCompleted(in UniqueId chapterUniqueId, out bool isChapterCompleted)
        {
            GCU3StoryProgressionSaveData storyProgressionSaveData = GetStoryProgressionSaveData();
            if (storyProgressionSaveData == null)
            {
                isChapterCompleted = false;
                return false;
            }

            var books = storyProgressionSaveData.Books;
            var booksCount = books.Count;
            for (int bookIndex = 0; bookIndex < booksCount; bookIndex++)
            {
                GCU3BookProgressionSaveData book = books[bookIndex];
                if (book == null)
                {
                    continue;
                }

                var bookChapters = book.Chapters;
                var bookChaptersCount = bookChapters.Count;
                for (int chapterIndex = 0; chapterIndex < bookChaptersCount; chapterIndex++)
                {
                    GCU3ChapterProgressionSaveData chapter = bookChapters[chapterIndex];
                    if (chapter != null && chapter.UniqueId == chapterUniqueId)
                    {
                        isChapterCompleted = chapter.CompletionState == CompletionState.Completed;
                        return true;
                    }
                }
            }

            isChapterCompleted = false;
            return false;
        }

        public static bool TryGetCurrentPerformanceShopCountryId(out UniqueId performanceShopCountryUid)
        {
            var mainBookUid = GetMainBookUniqueId();
            // When the book is completed, TryGetCurrentChapterDescription falls back to the
            // infinite chapter, so its shop availability is what gets read.
            if (!TryGetCurrentChapterDescription(in mainBookUid, out var chapterDescription) ||
                chapterDescription.ChapterPerformanceShopAvailability == null)
            {
                performanceShopCountryUid = UniqueId.Invalid;
                return false;
            }

            // Once availability exists, the result comes entirely from its own main-country
            // lookup.
            return chapterDescription.ChapterPerformanceShopAvailability
                .TryGetMainPerformanceShopCountryUid(out performanceShopCountryUid);
        }

        /// <summary>
        /// Uses the main book's current chapter and requires the active game mode to implement
        /// IGCU3RaceMode. The race track's country is returned only when that chapter makes the
        /// shop available there; every false path leaves countryUid as UniqueId.Invalid.
        /// </summary>
        public static bool TryGetPerformanceShopCountryIdFromRaceGameMode(out UniqueId countryUid)
        {
            countryUid = UniqueId.Invalid;
            var mainBookUid = GetMainBookUniqueId();
            if (!TryGetCurrentChapterDescription(in mainBookUid, out var chapterDescription) ||
                chapterDescription.ChapterPerformanceShopAvailability == null)
            {
                return false;
            }

            var raceGameModeController = GameModeManager.Instance.CurrentGameMode as IGCU3RaceMode;
            if (raceGameModeController == null)
            {
                return false;
            }

            var trackCountryUid = GCU3RaceModeHelpers.GetTrackCountry(raceGameModeController.RaceModeData.Race);
            if (chapterDescription.ChapterPerformanceShopAvailability.IsPerformanceShopAvailable(trackCountryUid))
            {
                countryUid = trackCountryUid;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works like the race variant, but the country comes from the active CarDealerGameMode's
        /// data. That data must be a CarDealerGameModeData, or the method returns false with
        /// countryUid left Invalid.
        /// </summary>
        public static bool TryGetPerformanceShopCountryIdFromCarDealerGameMode(out UniqueId countryUid)
        {
            countryUid = UniqueId.Invalid;
            var mainBookUid = GetMainBookUniqueId();
            if (!TryGetCurrentChapterDescription(in mainBookUid, out var chapterDescription) ||
                chapterDescription.ChapterPerformanceShopAvailability == null)
            {
                return false;
            }

            var carDealerGameMode = GameModeManager.Instance.CurrentGameMode as CarDealerGameMode;
            if (carDealerGameMode == null)
            {
                return false;
            }

            var carDealerGameModeData = carDealerGameMode.Data as CarDealerGameModeData;
            if (carDealerGameModeData == null)
            {
                return false;
            }

            if (chapterDescription.ChapterPerformanceShopAvailability.IsPerformanceShopAvailable(carDealerGameModeData
                    .CountryId))
            {
                countryUid = carDealerGameModeData.CountryId;
                return true;
            }

            return false;
        }
    }
}
