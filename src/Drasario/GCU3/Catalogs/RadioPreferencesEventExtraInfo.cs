/*
 * Extra event info giving the starting radio and song ids and whether the song plays from its
 * start. The ids default to Invalid and the flag to false.
 */
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{

    public sealed class RadioPreferencesEventExtraInfo : IEventExtraInfo
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(RadioDescription))]
        UniqueId _startingRadioUniqueId = UniqueId.Invalid;
        [DtdSerializeField]
        [UniqueIdLinker(typeof(SongDescription))]
        UniqueId _startingSongUniqueId = UniqueId.Invalid;
        [DtdSerializeField]
        bool _startSongFromBeginning = false;

        public UniqueId StartingRadioUniqueId => _startingRadioUniqueId;
        public UniqueId StartingSongUniqueId => _startingSongUniqueId;
        public bool StartSongFromBeginning => _startSongFromBeginning;
    }
}
