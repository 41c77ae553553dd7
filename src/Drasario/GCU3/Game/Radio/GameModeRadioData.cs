/*
 * Builds a game mode's radio setup from catalog ids. The constructor resolves the station ids into
 * descriptions, the starting station and the starting song, and Delete drops them. Ids the catalog
 * cannot resolve are skipped without error.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using System.Collections.Generic;

namespace Drasario.GCU3.Game.Radio
{
    public sealed class GameModeRadioData : IDeletable
    {
        #region Properties
        public List<RadioDescription> Radios => _radios;
        public RadioDescription StartingRadio => _startingRadio;
        public SongDescription StartingSong => _startingSong;
        public bool StartFromBeginning => _startFromBeginning;
        #endregion

        #region Attributes
        private List<RadioDescription> _radios;
        private RadioDescription _startingRadio;
        private SongDescription _startingSong;
        private bool _startFromBeginning;
        #endregion

        #region Constructors
        /// <summary>
        /// Radios stays null, not empty, when no id resolves, and duplicate descriptions are kept
        /// once. The starting radio is looked up on its own, so it may be absent from Radios. The
        /// starting song is matched only among the starting radio's songs, and the first song with
        /// that id wins; without a resolved starting radio, StartingSong stays null.
        /// </summary>
        public GameModeRadioData(List<UniqueId> radioIds, UniqueId startingRadioId = default, UniqueId startingSongId = default, bool startFromBeginning = false)
        {
            foreach (var uid in radioIds)
            {
                var uidForRetrieval = uid;

                if (RadioCatalog.TryRetrieveDescription(in uidForRetrieval, out RadioDescription radioDesc))
                {
                    if (_radios == null)
                        _radios = new List<RadioDescription>();

                    if (!_radios.Contains(radioDesc))
                        _radios.Add(radioDesc);
                }
            }

            if (startingRadioId != UniqueId.Invalid && RadioCatalog.TryRetrieveDescription(in startingRadioId, out RadioDescription startingRadio))
                _startingRadio = startingRadio;

            if (startingSongId != UniqueId.Invalid && _startingRadio != null)
            {
                foreach (var song in _startingRadio.Songs)
                {
                    if (song.UniqueId == startingSongId)
                    {
                        _startingSong = song;
                        break;
                    }
                }
            }

            _startFromBeginning = startFromBeginning;
        }
        #endregion

        #region Destructors
        public void Delete()
        {
            if (_radios != null)
            {
                _radios.Clear();
                _radios = null;
            }

            _startingRadio = null;
            _startingSong = null;
        }
        #endregion
    }
}
