/*
 * Editor-serialized settings for the radio game mode module, read through read-only properties.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using FMODUnity;
using UnityEngine;

namespace Drasario.GCU3.Game.Radio
{
    [UseVisualElements]
    public sealed class RadioGameModeModuleParameters : IGameModeModuleParameters
    {
        #region Serialized fields
        /// <summary>
        /// Used only when no valid starting radio is set in the game mode data.
        /// </summary>
        [SerializeField]
        private bool _randomRadioAtStart = true;
        
        [SerializeField]
        private bool _cycleThroughRadios = true;

        /// <summary>
        /// Seconds between the race-start event and the first song in race modes.
        /// </summary>
        [SerializeField]
        private float _startDelayForRaceInS = 6.0f;

        /// <summary>
        /// Station appended after the game mode's radios; selecting it turns the radio off.
        /// </summary>
        [SerializeField]
        [UniqueIdLinker(typeof(RadioDescription))]
        private UniqueId _silentRadioUniqueId = UniqueId.Invalid;

        /// <summary>
        /// x is the minimum and y the maximum start fraction, from 0 to 1, for songs not played
        /// from the beginning.
        /// </summary>
        [SerializeField, MinMax(0f, 1f)]
        private Vector2 _randomStartPercentage;

        /// <summary>
        /// Music layer used for radio playback; music stops on other layers do not advance the
        /// playlist.
        /// </summary>
        [SerializeField]
        [Range(0, 255)]
        private byte _radioMusicLayer = 1;

        [SerializeField]
        private EventReference _radioSwitchSoundEventRef;

        [SerializeField]
        private EventReference _radioOffSoundEventRef;
        #endregion

        #region Properties
        public bool RandomRadioAtStart => _randomRadioAtStart;
        public bool CycleThroughRadios => _cycleThroughRadios;
        public float StartDelayForRaceInS => _startDelayForRaceInS;
        public float MinRandomStartPercentage => _randomStartPercentage.x;
        public float MaxRandomStartPercentage => _randomStartPercentage.y;
        public byte RadioMusicLayer => _radioMusicLayer;
        public EventReference RadioSwitchSoundEventRef => _radioSwitchSoundEventRef;
        public EventReference RadioOffSoundEventRef => _radioOffSoundEventRef;
        public UniqueId SilentRadioUniqueId => _silentRadioUniqueId;
        #endregion
    }
}
