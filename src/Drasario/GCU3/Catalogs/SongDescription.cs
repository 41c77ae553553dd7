/*
 * Describes one song: its registry id, editor name, localized title and artist, and the FMOD event
 * reference used to play it.
 */
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class SongDescription : IUnique
    {
        [DtdSerializeField]
        [HideInInspector]
        UniqueId            _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        string              _name = string.Empty;
        [DtdSerializeField]
        LocalizedString     _songName = new LocalizedString();
        [DtdSerializeField]
        LocalizedString     _artistName = new LocalizedString();
        [DtdSerializeField]
        EventReference      _defaultEventRef;

        //////////////////////////////

        public UniqueId UniqueId => _uniqueId;
        public string Name => _name;
        public string LocalizedSongName => _songName.Text;
        public string LocalizedArtistName => _artistName.Text;
        public EventReference DefaultEventRef => _defaultEventRef;

        //////////////////////////////

        public override string ToString()
        {
            // A name such as "Track" gives "Track (" followed by the id's string form and ")". A
            // null or empty name gives "Empty Song".
            if (!string.IsNullOrEmpty(_name))
            {
                return $"{_name} ({_uniqueId})";
            }

            return "Empty Song";
        }
    }

}
