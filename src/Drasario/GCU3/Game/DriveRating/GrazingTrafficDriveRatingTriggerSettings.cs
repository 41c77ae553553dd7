/*
 * Holds the UI settings for the grazing combo label: the graze count from which the count is
 * shown, and the localized suffix that carries it.
 */
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class GrazingTrafficDriveRatingTriggerSettings : IDriveRatingTriggerSettings<GrazingTrafficDriveRatingTriggerData>
    {
        #region FIELDS

        [SerializeField, Header("UI")]
        private int _minComboBeforeDisplay = 2;

        [SerializeField, Tooltip("Use %%count%% to dynamically place the number of grazings performed in a row.")]
        private LocalizedString _displayNameExtension = new LocalizedString();

        #endregion

        #region PROPERTIES
        public int MinComboBeforeDisplay => _minComboBeforeDisplay;
        /// <summary>
        /// The grazing trigger replaces %%count%% in this text with its current graze count, e.g.
        /// "x%%count%%" becomes "x3" after three grazes.
        /// </summary>
        public string DisplayNameExtension => _displayNameExtension.Text;
        #endregion
    }
}
