/*
 * Serializable pairing of a race anatomy, which defaults to Sprint, with its localized display
 * name; both are exposed as read-only properties.
 */
using Drasario.Core.Localization;
using System;
using UnityEngine;

namespace Drasario.GCU3.GameModes.Common
{
    [Serializable]
    public class RaceAnatomySettings
    {
        [SerializeField] private FreePlayRaceListSettings.RaceAnatomy _raceAnatomy = FreePlayRaceListSettings.RaceAnatomy.Sprint;
        [SerializeField] private LocalizedString _nameLocalizedString = new LocalizedString();

        public FreePlayRaceListSettings.RaceAnatomy RaceAnatomy => _raceAnatomy;
        public LocalizedString NameLocalizedString => _nameLocalizedString;
    }
}
