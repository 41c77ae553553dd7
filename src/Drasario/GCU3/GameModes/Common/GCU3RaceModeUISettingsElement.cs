/*
 * Serializable UI entry that pairs a game mode with its localized name, objective text and sprite,
 * all exposed as read-only properties.
 */
using Drasario.Core.Game;
using Drasario.Core.Localization;
using System;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
    [Serializable]
    public sealed class GCU3RaceModeUISettingsElement
    {
        /// <summary>
        /// The mode defaults to None. Both localized strings start as empty instances rather than
        /// null, while the sprite may stay null.
        /// </summary>
        [SerializeField] private ProjectSpecificGameMode _gamemode = ProjectSpecificGameMode.None;
        [SerializeField] private LocalizedString _localizedRaceModeName = new LocalizedString();

        [SerializeField] private LocalizedString _objectiveLocalizedText = new LocalizedString();
        [SerializeField] private Sprite _raceModeSprite;

        public ProjectSpecificGameMode GameMode => _gamemode;
        public LocalizedString LocalizedRaceModeName => _localizedRaceModeName;
        public LocalizedString ObjectiveLocalizedText => _objectiveLocalizedText;
        public Sprite RaceModeSprite => _raceModeSprite;
    }
}
