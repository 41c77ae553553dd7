using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Save;
using System;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Represent the data of the <see cref="StoryCatalog"/>
    /// </summary>
    public sealed class StoryCatalogData : IDatabaseData<BookDescription>
    {
        /// <inheritdoc/>
        public override Type GetCatalogType() { return typeof(StoryCatalog); }

        /// <summary>
        /// Try get an Event Description from an Event UID
        /// </summary>
        /// <param name="eventUid"> The UID of the Event we're looking for</param>
        /// <param name="eventDescription"> The output to get the Description</param>
        /// <returns> If we were able to find the eventUID </returns>
        public bool TryGetEventDescription(UniqueId eventUid, out EventDescription? eventDescription)
        {
            // Books are searched in order; chapters come before the book's infinite chapter, and
            // the first match wins.
            eventDescription = null;
            foreach (BookDescription book in base.Descriptions)
            {
                foreach (ChapterDescription chapter in book.Chapters)
                {
                    if (chapter.TryGetEventDescription(eventUid, true, out eventDescription))
                        return true;
                }

                //Can still be in infinite chapter
                if (book.InfiniteChapter.TryGetEventDescription(eventUid, true, out eventDescription))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Try get a Chapter Description from a Chapter UID
        /// </summary>
        /// <param name="chapterUid"> The UID of the Chapter we're looking for</param>
        /// <param name="chapterDescription"> The output to get the Description</param>
        /// <returns> If we were able to find the chapterUID </returns>
        public bool TryGetChapterDescription(UniqueId chapterUid, out ChapterDescription chapterDescription)
        {
            // Left at its default when nothing is found; check the return value before use.
            chapterDescription = default;
            foreach (BookDescription book in base.Descriptions)
            {
                if (book.TryGetChapterDescription(chapterUid, out chapterDescription))
                    return true;
            }

            return false;
        }
    }
}
