/*
 * Holds one book's story progress: a list of regular chapter progress records, a separate infinite
 * chapter, and the book's UniqueId. Lookups search the chapter list first and then the infinite
 * chapter, so a regular chapter wins if both share an id. CompleteBook and
 * UnlockBookUpToSpecificChapter take a BookDescription from the catalog and pass each matching
 * chapter record through UnlockChapterAtSpecificMandantoryRaceDoneCount and TryCompleteChapter.
 * Serialize handles the version byte first; when reading, it clears the record before the
 * serializer refills the chapters, the infinite chapter and the id.
 */
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Game.Save;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3BookProgressionSaveData : ISaveData
    {
        /// <summary>
        /// Set to CURRENT_VERSION before each write; after a read it holds the version that was
        /// stored.
        /// </summary>
        private byte _serializedVersion = CURRENT_VERSION;
        private static readonly byte CURRENT_VERSION = 1;
        
        private UniqueId _uniqueId = UniqueId.Invalid;
        public UniqueId UniqueId => _uniqueId;

        /// <summary>
        /// True only when every regular chapter is Completed. The infinite chapter is not checked,
        /// and a book with no chapters counts as completed.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                foreach (GCU3ChapterProgressionSaveData chapterProgression in _chapters)
                {
                    if (chapterProgression.CompletionState != CompletionState.Completed)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Insertion order matters: TryGetCurrentChapterProgressionSaveData returns the first entry
        /// that is not completed, so this order decides which chapter is current.
        /// </summary>
        private List<GCU3ChapterProgressionSaveData> _chapters = new List<GCU3ChapterProgressionSaveData>();
        public List<GCU3ChapterProgressionSaveData> Chapters => _chapters;

        /// <summary>
        /// Kept outside _chapters, so IsCompleted ignores it. The setter accepts null, and the
        /// lookups below check for that.
        /// </summary>
        private GCU3ChapterProgressionSaveData _infiniteChapter = new GCU3ChapterProgressionSaveData();
        public GCU3ChapterProgressionSaveData InfiniteChapter { set => _infiniteChapter = value; get => _infiniteChapter; }
        
        public GCU3BookProgressionSaveData()
        {
        }

        public GCU3BookProgressionSaveData(UniqueId bookUid)
        {
            _uniqueId = bookUid;
        }

        /// <summary>
        /// Returns the record to its default state: invalid id, no chapters and a fresh infinite
        /// chapter.
        /// </summary>
        public void Reset()
        {
            _uniqueId = UniqueId.Invalid;
            _chapters.Clear();
            _infiniteChapter = new GCU3ChapterProgressionSaveData();
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The version is handled before Reset. Reset leaves the version byte alone, so the
            // value just read survives.
            HandleVersion(serializer);
            if (serializer.IsReading())
            {
                Reset();
            }
            
            // Reading and writing use the same sequence: chapters, infinite chapter, then book id.
            serializer.SerializeObjects(ref _chapters, nameof(_chapters));
            serializer.SerializeObject(ref _infiniteChapter, nameof(_infiniteChapter));
            serializer.SerializeObject(ref _uniqueId, nameof(_uniqueId));
        }

        /// <summary>
        /// Returns false for null, or when a chapter with the same UniqueId is already listed, so
        /// this method never adds a second entry for an id. Otherwise it appends the chapter at the
        /// end.
        /// </summary>
        public bool TryAddChapterProgression (GCU3ChapterProgressionSaveData newChapterProgression)
        {
            if (null == newChapterProgression)
            {
                return false;
            }
            
            UniqueId newChapterProgressionUid = newChapterProgression.UniqueId;
            
            foreach (GCU3ChapterProgressionSaveData chapterProgressionSaveData in _chapters)
            {
                if (chapterProgressionSaveData.UniqueId.Equals(newChapterProgressionUid))
                {
                    return false;
                }
            }
            
            _chapters.Add(newChapterProgression);

            return true;
        }

        public void CompleteBook(BookDescription bookDescription)
        {
            List<ChapterDescription> chapterDescriptions = new List<ChapterDescription>();
            chapterDescriptions.AddRange(bookDescription.Chapters);

            // Chapters with no progress record here are skipped. For each chapter found, every
            // mandatory event that has a record is marked completed, with UniqueId.Invalid passed
            // as the stop id. TryCompleteChapter then checks the count and completes the chapter.
            // The infinite chapter is not touched.
            foreach (ChapterDescription chapterDescription in chapterDescriptions)
            {
                if (TryGetChapterProgressionSaveData(chapterDescription.UniqueId, out GCU3ChapterProgressionSaveData chapterProgressionSaveData))
                {
                    chapterProgressionSaveData.UnlockChapterAtSpecificMandantoryRaceDoneCount(chapterDescription, UniqueId.Invalid);
                    chapterProgressionSaveData.TryCompleteChapter(chapterDescription);
                }
            }
        }
        
        /// <summary>
        /// Walks chapters in description order. Chapters before chapterUidToUnlockUpTo are unlocked
        /// and completed. The target chapter gets its mandatory events completed only up to, not
        /// including, eventUidToUnlockUpTo, and is not itself completed. Example: chapters A, B, C,
        /// target B, and stop event E2 in B's list E1, E2, E3. This leaves A completed and E1
        /// completed, then returns at B.
        /// </summary>
        public void UnlockBookUpToSpecificChapter(BookDescription bookDescription, UniqueId chapterUidToUnlockUpTo, UniqueId eventUidToUnlockUpTo)
        {
            List<ChapterDescription> chapterDescriptions = new List<ChapterDescription>();
            chapterDescriptions.AddRange(bookDescription.Chapters);

            foreach (ChapterDescription chapterDescription in chapterDescriptions)
            {
                if (TryGetChapterProgressionSaveData(chapterDescription.UniqueId, out GCU3ChapterProgressionSaveData chapterProgressionSaveData))
                {
                    if (chapterDescription.UniqueId != chapterUidToUnlockUpTo)
                    {
                        chapterProgressionSaveData.UnlockChapterAtSpecificMandantoryRaceDoneCount(chapterDescription, UniqueId.Invalid);
                        chapterProgressionSaveData.TryCompleteChapter(chapterDescription);
                    }
                    else
                    {
                        chapterProgressionSaveData.UnlockChapterAtSpecificMandantoryRaceDoneCount(chapterDescription, eventUidToUnlockUpTo);
                        
                        // Returning here leaves later chapters and the infinite chapter untouched.
                        return;
                    }
                }
            }
            
            // Reached only when no regular chapter record matched the target. In that case every
            // regular chapter with a record has gone through the unlock-and-complete step above.
            // If the target is the infinite chapter, all its mandatory events with records are
            // completed, but the chapter itself is not marked completed.
            if (bookDescription.InfiniteChapter.UniqueId == chapterUidToUnlockUpTo)
            {
                ChapterDescription chapterDescription = bookDescription.InfiniteChapter;
                
                _infiniteChapter.UnlockChapterAtSpecificMandantoryRaceDoneCount(chapterDescription, UniqueId.Invalid);
            }
        }

        /// <summary>
        /// Linear search of the regular chapters first, then the infinite chapter. The out value is
        /// null when nothing matches.
        /// </summary>
        public bool TryGetChapterProgressionSaveData (UniqueId chapterUniqueId, out GCU3ChapterProgressionSaveData outputChapterProgressionSaveData)
        {
            outputChapterProgressionSaveData = null;
            
            foreach (GCU3ChapterProgressionSaveData chapterProgressionSaveData in _chapters)
            {
                if (chapterProgressionSaveData.UniqueId.Equals(chapterUniqueId))
                {
                    outputChapterProgressionSaveData = chapterProgressionSaveData;
                    return true;
                }
            }

            if (null != _infiniteChapter)
            {
                if (_infiniteChapter.UniqueId.Equals(chapterUniqueId))
                {
                    outputChapterProgressionSaveData = _infiniteChapter;
                    return true;   
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the chapter whose own event list contains eventUid. Regular chapters are checked
        /// in order before the infinite chapter, and the first owner found wins.
        /// </summary>
        public bool TryGetChapterProgressionSaveDataFromEventUid (UniqueId eventUid, out GCU3ChapterProgressionSaveData outputChapterProgressionSaveData)
        {
            outputChapterProgressionSaveData = null;
            
            foreach (GCU3ChapterProgressionSaveData chapterProgressionSaveData in _chapters)
            {
                if (chapterProgressionSaveData.TryGetEventProgression(eventUid, out _))
                {
                    outputChapterProgressionSaveData = chapterProgressionSaveData;
                    return true;
                }
            }

            if (null != _infiniteChapter)
            {
                if (_infiniteChapter.TryGetEventProgression(eventUid, out _))
                {
                    outputChapterProgressionSaveData = _infiniteChapter;
                    return true;   
                }    
            }

            return false;
        }

        /// <summary>
        /// The current chapter is the first regular chapter not Completed, whether NotStarted or
        /// InProgress. Once all are completed, the infinite chapter is returned. The method returns
        /// false only when _infiniteChapter has been set to null.
        /// </summary>
        public bool TryGetCurrentChapterProgressionSaveData (out GCU3ChapterProgressionSaveData outputChapterProgressionSaveData)
        {
            outputChapterProgressionSaveData = null;

            foreach (GCU3ChapterProgressionSaveData chapter in _chapters)
            {
                if (chapter.CompletionState != CompletionState.Completed)
                {
                    outputChapterProgressionSaveData = chapter;
                    return true;
                }
            }

            if (null != _infiniteChapter)
            {
                outputChapterProgressionSaveData = _infiniteChapter;
                return true;
            }

            return false;
        }
        
        #region ISaveDataVersioning
        public byte GetCurrentVersion()
        {
            return CURRENT_VERSION;
        }

        /// <summary>
        /// On write, the byte is set to CURRENT_VERSION and then written by the same call. On read,
        /// that call overwrites it with the stored value.
        /// </summary>
        private void HandleVersion(ISerializer serializer)
        {
            if (serializer.IsWriting())
            {
                _serializedVersion = CURRENT_VERSION;
            }
            serializer.Serialize(ref _serializedVersion, nameof(_serializedVersion));
        }
        #endregion
    }  
}
