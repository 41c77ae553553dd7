/*
 * Describes one radio station: an editor name, a localized name, a logo asset reference and its
 * songs.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.Serialization;
using FMODUnity;
using System.Collections.Generic;

namespace Drasario.GCU3.Catalogs
{
    public sealed class RadioDescription : IDescription
    {
        [DtdSerializeField]
        string              _name = string.Empty;
        [DtdSerializeField]
        LocalizedString     _localizedName = new LocalizedString();
        [DtdSerializeField]
        [FoldoutModule]
        AddressableReference _logoAddressableRef;
        [DtdSerializeField]
        List<SongDescription> _songs = new List<SongDescription>();

        //////////////////////////////

        public string LocalizedName => _localizedName.Text;
        public AddressableReference LogoAddressableRef => _logoAddressableRef;
        /// <summary>
        /// Returns the stored list itself, so a caller's edits change the description's songs.
        /// </summary>
        public List<SongDescription> Songs => _songs;
    }
}
