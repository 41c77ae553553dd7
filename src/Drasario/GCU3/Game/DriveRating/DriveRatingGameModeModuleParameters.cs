/*
 * Serialized configuration shared by the drive-rating actor modules: the points each starts with,
 * whether tiers are shown, the tier list, and the per-trigger settings, whose types are paired
 * with trigger classes through RegisterDriveRatingTrigger.
 */
using Drasario.Common;
using Drasario.Core.Game;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    [UseVisualElements]
    public sealed class DriveRatingGameModeModuleParameters : IGameModeModuleParameters
    {
        #region FIELDS

        [SerializeField]
        private float _startingPoints;
        [SerializeField]
        private bool _displayTiers = true;
        [SerializeField]
        private List<DriveRatingTier> _tiers;

        [SerializeField]
        private List<IDriveRatingTriggerSettings> _settings;

        #endregion

        #region PROPERTIES

        public float StartingPoints => _startingPoints;
        public List<DriveRatingTier> Tiers => _tiers;
        public bool DisplayTiers => _displayTiers;

        public List<IDriveRatingTriggerSettings> Settings => _settings;

        #endregion
    }
}
