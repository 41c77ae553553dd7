/*
 * Root of the story save: a list of book progress records plus the last visited country id. After
 * a read, it subscribes to ChapterStarted and ChapterChanged on every regular chapter of every
 * book and re-raises them through its own events, so listeners need to subscribe only here. Reset
 * removes those handlers before clearing, and Serialize calls Reset before refilling and
 * subscribes again afterwards. This way, reloading leaves no handlers on discarded records.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Game.Save;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3StoryProgressionSaveData : ISaveData
    {
        #region Events
        
        public delegate void StoryProgressionChapterChangedDelegate(UniqueId chapterUniqueId);
        
        private StoryProgressionChapterChangedDelegate _chapterStartedEvent;
        public event StoryProgressionChapterChangedDelegate ChapterStarted
        {
            // Remove-then-add keeps one subscription per handler, however many times it is added.
            add
            {
                _chapterStartedEvent -= value;
                _chapterStartedEvent += value;
            }
            remove
            {
                _chapterStartedEvent -= value;
            }
        }
            
        private StoryProgressionChapterChangedDelegate _chapterChangedEvent;
        public event StoryProgressionChapterChangedDelegate ChapterChanged
        {
            add
            {
                _chapterChangedEvent -= value;
                _chapterChangedEvent += value;
            }
            remove
            {
                _chapterChangedEvent -= value;
            }
        }

        #endregion
        
        private byte _serializedVersion = CURRENT_VERSION;
        private static readonly byte CURRENT_VERSION = 1;
        
        /// <summary>
        /// Exposed read-only; books are added through TryAddBookProgression, which refuses
        /// duplicate ids.
        /// </summary>
        private List<GCU3BookProgressionSaveData> _books = new List<GCU3BookProgressionSaveData>();
        public IReadOnlyList<GCU3BookProgressionSaveData> Books => _books;

        private UniqueId _lastVisitedCountryUid = UniqueId.Invalid;
        public UniqueId LastVisitedCountryUid { set => _lastVisitedCountryUid = value; get => _lastVisitedCountryUid; }

        public GCU3StoryProgressionSaveData()
        {
        }

        /// <summary>
        /// Removes this object's relay handlers from every regular chapter before the books are
        /// dropped. Infinite chapters are skipped, matching SubscribeToChaptersEvents, which never
        /// subscribes to them.
        /// </summary>
        public void Reset()
        {
            if (_books != null)
            {
                int booksCount = _books.Count;
                for (int booksIndex = 0; booksIndex < booksCount; booksIndex++)
                {
                    List<GCU3ChapterProgressionSaveData> chapters = _books[booksIndex].Chapters;
                    
                    int chaptersCount = chapters.Count;
                    for (int chaptersIndex = 0; chaptersIndex < chaptersCount; chaptersIndex++)
                    {
                        chapters[chaptersIndex].ChapterStarted -= OnChapterStarted;
                        chapters[chaptersIndex].ChapterChanged -= OnChapterChanged;
                    }
                }
            }
            _books.Clear();
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            HandleVersion(serializer);
            if (serializer.IsReading())
            {
                Reset();
            }
        
            // Reads and writes books, then the last visited country, in the same sequence either
            // way.
            serializer.SerializeObjects(ref _books, nameof(_books));
            serializer.SerializeObject(ref _lastVisitedCountryUid, nameof(_lastVisitedCountryUid));
            
            // Relaying is set up only after a read, once the loaded book and chapter records
            // exist.
            if (serializer.IsReading())
            {
                SubscribeToChaptersEvents();
            }
        }

        /// <summary>
        /// Null or a book id already present returns false; otherwise the book is appended.
        /// </summary>
        public bool TryAddBookProgression (GCU3BookProgressionSaveData newBookProgression)
        {
            if (null == newBookProgression)
            {
                return false;
            }
            
            UniqueId newBookProgressionUid = newBookProgression.UniqueId;
            
            foreach (GCU3BookProgressionSaveData bookProgressionSaveData in _books)
            {
                if (bookProgressionSaveData.UniqueId.Equals(newBookProgressionUid))
                {
                    return false;
                }
            }
            
            _books.Add(newBookProgression);

            return true;
        }

        public bool TryGetBookProgression (UniqueId bookUniqueId, out GCU3BookProgressionSaveData outputBookProgressionSaveData)
        {
            outputBookProgressionSaveData = null;
            
            foreach (GCU3BookProgressionSaveData bookProgressionSaveData in _books)
            {
                if (bookProgressionSaveData.UniqueId.Equals(bookUniqueId))
                {
                    outputBookProgressionSaveData = bookProgressionSaveData;
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>
        /// Searches the regular chapters of each book in list order and returns the first id match.
        /// Infinite chapters are not searched, so an id that exists only as an infinite chapter
        /// yields false.
        /// </summary>
        public bool TryGetChapterProgression(in UniqueId chapterUniqueId, out GCU3ChapterProgressionSaveData chapterProgression)
        {
            foreach (GCU3BookProgressionSaveData book in _books)
            {
                foreach (GCU3ChapterProgressionSaveData chapterSaveData in book.Chapters)
                {
                    if (chapterSaveData.UniqueId == chapterUniqueId)
                    {
                        chapterProgression = chapterSaveData;
                        return true;
                    }
                }
            }

            chapterProgression = null;
            return false;
        }
        #region ISaveDataVersioning
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }
        #endregion

        #region Events
        /// <summary>
        /// Each chapter's event accessor removes an earlier copy of the handler before adding it,
        /// so calling this twice does not double the relayed events.
        /// </summary>
        internal void SubscribeToChaptersEvents()
        {
            int booksCount = _books.Count;
            for (int booksIndex = 0; booksIndex < booksCount; booksIndex++)
            {
                List<GCU3ChapterProgressionSaveData> chapters = _books[booksIndex].Chapters;
                    
                int chaptersCount = chapters.Count;
                for (int chaptersIndex = 0; chaptersIndex < chaptersCount; chaptersIndex++)
                {
                    chapters[chaptersIndex].ChapterStarted += OnChapterStarted;
                    chapters[chaptersIndex].ChapterChanged += OnChapterChanged;
                }
            }
        }

        /// <summary>
        /// Passes a chapter's start on to this object's ChapterStarted subscribers, with the
        /// chapter id unchanged.
        /// </summary>
        internal void OnChapterStarted(UniqueId startedChapterUid)
        {
            _chapterStartedEvent?.Invoke(startedChapterUid);
        }

        /// <summary>
        /// Passes a chapter's ChapterChanged on to this object's subscribers, with the chapter id
        /// unchanged.
        /// </summary>
        internal void OnChapterChanged(UniqueId completedChapterUid)
        {
            _chapterChangedEvent?.Invoke(completedChapterUid);
        }
        #endregion
    }  
}
