/*
 * Describes a book as serialized data: a name, two gain limits, an ordered chapter list and a
 * separate infinite chapter, and answers chapter lookups over them. Both lookups scan the list in
 * order and compare ids with Equals. One finds a chapter by id, falling back to the infinite
 * chapter; the other returns the chapter after a given one, where the last listed chapter leads
 * into the infinite chapter.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.Serialization;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Core.FileSystem;
using Drasario.Core.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// A book of story chapters played in list order, followed by one infinite chapter after the
    /// last.
    /// </summary>
    public sealed class BookDescription : IDescription
    {
        [DtdSerializeField]
        string                  _name = string.Empty;
        [DtdSerializeField]
        [ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutOnList)]
        List<ChapterDescription>   _chapters = new List<ChapterDescription>();
        [DtdSerializeField]
        int                     _engineerGainLimit;
        [DtdSerializeField]
        int                     _prototypeGainLimit;

        /// <summary>
        /// Kept outside _chapters, so it never counts toward the list's Count or positions; it is
        /// reached only by id or as the successor of the last listed chapter.
        /// </summary>
        [DtdSerializeField]
        ChapterDescription        _infiniteChapter = new ChapterDescription();

        //////////////////////////////

        public int EngineerGainLimit => _engineerGainLimit;
        public int PrototypeGainLimit => _prototypeGainLimit;
        public List<ChapterDescription> Chapters => _chapters;

        //------------------------------

        public ChapterDescription InfiniteChapter => _infiniteChapter;

        //------------------------------

        public string Name => _name;

        //////////////////////////////

        public bool TryGetChapterDescription(UniqueId chapterUid, out ChapterDescription outputChapterDescription)
        {
            // Cleared first so a false result always leaves the out value null.
            outputChapterDescription = null;

            // Listed chapters are searched before the infinite chapter, so a listed chapter wins
            // if both share an id.
            foreach (var chapter in _chapters)
            {
                if (chapter.UniqueId.Equals(chapterUid))
                {
                    outputChapterDescription = chapter;
                    return true;
                }
            }

            // Reached only when no listed chapter matches, which includes an empty chapter list.
            if (_infiniteChapter.UniqueId.Equals(chapterUid))
            {
                outputChapterDescription = _infiniteChapter;
                return true;
            }

            return false;
        }

        //------------------------------

        public bool TryGetNextChapterDescription(UniqueId chapterUid, out ChapterDescription outputChapterDescription)
        {
            outputChapterDescription = null;

            // Only listed chapters are searched; asking for the chapter after the infinite chapter
            // gives false.
            for (int iChapter = 0; iChapter < _chapters.Count; iChapter++)
            {
                if (_chapters[iChapter].UniqueId.Equals(chapterUid))
                {
                    // Step to the following position; with 3 chapters, a match at index 2 becomes
                    // 3, which equals Count and selects the infinite chapter below.
                    iChapter++;

                    if (iChapter < _chapters.Count)
                    {
                        outputChapterDescription = _chapters[iChapter];
                        return true;
                    }
                    else if (iChapter == _chapters.Count)
                    {
                        outputChapterDescription = _infiniteChapter;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return false;
        }
    }
}
