/*
 * Keeps a player's story progression (per-book and per-chapter state) in step with storage by
 * adding its own data to each stage of the base save module's lifecycle. TryInit creates the data
 * object, TryNew fills it from the story catalog through the settings, saves it and raises
 * SaveNewed. TryLoad and TrySave decode or encode it under one key, but only after the base step
 * succeeds. Unload resets the data and Delete drops it. TryGoToNextChapter completes the current
 * chapter of a matching unfinished book, then saves.
 */
using Drasario.Common;
using System;
using System.Threading.Tasks;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed partial class GCU3StoryProgressionSaveModule : ISaveModule<GCU3StoryProgressionSaveModuleSettings>
    {
        public GCU3StoryProgressionSaveData StoryProgressionSaveData => _storyProgressionSaveData;
        public event Action SaveNewed
        {
            add
            {
                // Removing before adding keeps a handler subscribed at most once, so subscribing
                // twice does not make it fire twice per new save.
                _saveNewedEvent -= value;
                _saveNewedEvent += value;
            }
            remove
            {
                _saveNewedEvent -= value;
            }
        }

        public override void Delete()
        {
            _storyProgressionSaveData = null;
            // Clearing the backing delegate drops every subscriber, so none is invoked or kept
            // referenced after deletion.
            _saveNewedEvent = null;
            base.Delete();
        }

        public override async Task<bool> TryInit()
        {
            bool success = await base.TryInit();

            // The data object is created even when base init fails.
            _storyProgressionSaveData = new();

            return success;
        }

        public override async Task<bool> TryNew()
        {
            bool success = await base.TryNew();

            StoryCatalog storyCatalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>();
            // The data is filled from the catalog even if the base step failed; only the save and
            // the event depend on success.
            await Settings.CreateNew(_storyProgressionSaveData, storyCatalog.Data);

            if (success)
            {
                success &= await TrySave();

                // The event fires after the save attempt, even when TrySave returned false.
                _saveNewedEvent?.Invoke();
            }

            return success;
        }

        public override async Task<bool> TryLoad()
        {
            bool success = await base.TryLoad();
            if (!success)
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>($"Base failed to load, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            // Uses the same key as TrySave, so a load reads what a save wrote.
            success = await _serializer.TryDecode(_storyProgressionSaveData, GCU3STORY_PROGRESSION_SAVE_KEY);

            return success;
        }

        public override void Unload()
        {
            base.Unload();
            // The null-conditional call covers the case where Delete has already nulled the data.
            _storyProgressionSaveData?.Reset();
        }

        public override async Task<bool> TrySave()
        {
            bool success = await base.TrySave();
            if (!success)
            {
                IDrasarioLogger.Log<Drasario.Game.GameTags.Save>($"Base failed to save, Strategy is {Strategy}; Settings are {Settings}");
                return false;
            }

            success = await _serializer.TryEncode(_storyProgressionSaveData, GCU3STORY_PROGRESSION_SAVE_KEY);

            return success;
        }

        public async Task<bool> TryGoToNextChapter(UniqueId bookUniqueId)
        {
            StoryCatalogData catalog = DatabaseManager.Instance.GetCatalog<StoryCatalog>().Data;
            foreach (GCU3BookProgressionSaveData book in _storyProgressionSaveData.Books)
            {
                // An already completed book is skipped, so the method returns false for it.
                if (bookUniqueId == book.UniqueId && !book.IsCompleted)
                {
                    BookDescription bookDescription = catalog.GetDescription(book.UniqueId);
                    if (book.TryGetCurrentChapterProgressionSaveData(out GCU3ChapterProgressionSaveData currentChapter) &&
                        bookDescription.TryGetChapterDescription(currentChapter.UniqueId, out ChapterDescription chapterDescription))
                    {
                        // The infinite chapter is never completed, so advancing stops there and
                        // nothing is saved.
                        if (currentChapter.UniqueId == bookDescription.InfiniteChapter.UniqueId)
                        {
                            return false;
                        }

                        if (currentChapter.TryCompleteChapter(chapterDescription))
                        {
                            // The last visited country is reset only after a chapter actually
                            // completes; the method's result is then the save's result.
                            _storyProgressionSaveData.LastVisitedCountryUid = UniqueId.Invalid;

                            return await TrySave();
                        }
                    }
                }
            }

            // Reached when no unfinished book matches, when its current chapter or chapter
            // description is missing, or when completion fails.
            return false;
        }
    }
}
