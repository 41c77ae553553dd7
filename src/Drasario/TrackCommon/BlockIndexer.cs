/*
 * Immutable pair of an integer and an IndexingType that says how the integer is to be read; apart
 * from default(BlockIndexer), the three factories are the only way to build one.
 */
namespace Drasario.TrackCommon
{
    public struct BlockIndexer
    {
        private IndexingType _indexing;
        private int _index;

        public IndexingType Indexing {
            get { return _indexing; }
        }

        public int Index {
            get { return _index; }
        }

        /// <summary>
        /// default(BlockIndexer) bypasses this and carries index 0 with the enum's zero value.
        /// </summary>
        private BlockIndexer(int index, IndexingType indexing)
        {
            _index = index;
            _indexing = indexing;
        }

        public static BlockIndexer FromUniqueId(int uniqueId)
        {
            return new BlockIndexer(uniqueId, IndexingType.UniqueId);
        }

        public static BlockIndexer FromWholeTrackIndex(int index)
        {
            return new BlockIndexer(index, IndexingType.WholeTrack);
        }

        public static BlockIndexer FromUsedPathIndex(int index)
        {
            return new BlockIndexer(index, IndexingType.UsedPath);
        }
    }
}
