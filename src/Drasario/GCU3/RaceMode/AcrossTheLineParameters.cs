/*
 * Holds the designer-set data for the across-the-line screen: the menu asset, the localized result
 * texts and per-country win, lose and give-up music. TryGetText maps the game mode and race
 * outcome to one of four texts. TryGetMusic asks AcrossTheLineMusicParameters for the country's
 * entry and then picks one event by outcome. Both report success through their bool result and
 * hand the choice out through an out parameter.
 */
using Drasario.Core;
using Drasario.Core.Localization;
using UnityEngine;
using UnityEngine.AddressableAssets;
using System;
using System.Collections.Generic;
using Drasario.Core.Game;
using FMODUnity;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.RaceMode
{
    [UseVisualElements]
    public sealed class AcrossTheLineMusicParameters
        : ScriptableObject
    {
        [Serializable]
        private struct CountryMusics
        {
            [UniqueIdLinker(typeof(CountryDescription))]
            public UniqueId Country;
            public EventReference WinMusic;
            public EventReference LoseMusic;
            public EventReference GiveUpMusic;
        }

        /// <summary>
        /// Searched in order by TryGetMusics, so if two rows share a country only the first is ever
        /// returned.
        /// </summary>
        [SerializeField] private List<CountryMusics> _musicsPerCountry = default;

        /// <summary>
        /// Linear search that copies the three events of the first matching row; when the list is
        /// null or no row matches, all outs are default and the result is false.
        /// </summary>
        public bool TryGetMusics(UniqueId country, out EventReference winMusic, out EventReference loseMusic, out EventReference giveUpMusic)
        {
            if (_musicsPerCountry == null)
            {
                winMusic = default;
                loseMusic = default;
                giveUpMusic = default;
                return false;
            }

            foreach (var musics in _musicsPerCountry)
            {
                if (musics.Country == country)
                {
                    winMusic = musics.WinMusic;
                    loseMusic = musics.LoseMusic;
                    giveUpMusic = musics.GiveUpMusic;
                    return true;
                }
            }

            winMusic = default;
            loseMusic = default;
            giveUpMusic = default;
            return false;
        }
    }

    [UseVisualElements]
    public sealed class AcrossTheLineParameters
        : IGameModeModuleParameters
    {
        [SerializeField] private AssetReference _acrossTheLineMenu = default;
        [SerializeField] private AcrossTheLineMusicParameters _musicParameters = default;

        [SerializeField] private LocalizedString _finishedText = default;
        [SerializeField] private LocalizedString _koText = default;
        [SerializeField] private LocalizedString _clearedText = default;
        [SerializeField] private LocalizedString _failedText = default;

        public AssetReference AcrossTheLineMenu => _acrossTheLineMenu;

        /// <summary>
        /// Giving up takes precedence over every mode and succeeds with a null text. Countdown and
        /// GentleRun choose cleared or failed by won, Classic and TimeAttack use the finished text,
        /// Duel uses the KO text, and any other mode returns false with null.
        /// </summary>
        public bool TryGetText(ProjectSpecificGameMode gameMode, bool won, bool gaveUp, out LocalizedString text)
        {
            if (gaveUp)
            {
                text = null;
                return true;
            }

            if (gameMode == GCU3SpecificGameModes.Countdown)
            {
                if (won)
                {
                    text = _clearedText;
                }
                else
                {
                    text = _failedText;
                }
                return true;
            }

            if (gameMode == GCU3SpecificGameModes.Classic)
            {
                text = _finishedText;
                return true;
            }

            if (gameMode == GCU3SpecificGameModes.Duel)
            {
                text = _koText;
                return true;
            }

            if (gameMode == GCU3SpecificGameModes.TimeAttack)
            {
                text = _finishedText;
                return true;
            }

            if (gameMode == GCU3SpecificGameModes.GentleRun)
            {
                if (won)
                {
                    text = _clearedText;
                }
                else
                {
                    text = _failedText;
                }
                return true;
            }

            text = null;
            return false;
        }

        /// <summary>
        /// Falls through in a fixed order, skipping unset events: win if won, give-up if gave up,
        /// then lose. For example, won with no win music but a lose music set yields the lose
        /// music. A missing country row is the only false result.
        /// </summary>
        public bool TryGetMusic(UniqueId country, bool won, bool gaveUp, out EventReference music)
        {
            if (!_musicParameters.TryGetMusics(country, out var winMusic, out var loseMusic, out var giveUp))
            {
                music = default;
                return false;
            }

            if (won && !winMusic.IsNull)
            {
                music = winMusic;
                return true;
            }
            
            if (gaveUp && !giveUp.IsNull)
            {
                music = giveUp;
                return true;
            }

            if (!loseMusic.IsNull)
            {
                music = loseMusic;
                return true;
            }

            // If there is no music specified

            music = default;
            // Reached when the row exists but none of the events tried is set; the result is still
            // true, with a default event.
            return true;


        }
    }

}
