/*
 * Holds the UI settings for the clean-section combo label: the section count from which the count
 * appears beside the display name, and the localized suffix that carries it.
 */
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class CleanSectionDriveRatingTriggerSettings : IDriveRatingTriggerSettings<CleanSectionDriveRatingTriggerData>
    {
        [SerializeField, Header("UI")]
        private int _minComboBeforeDisplay = 2;

        [SerializeField, Tooltip("Use %%count%% to dynamically place the number of clean sections performed in a row.")]
        private LocalizedString _displayNameExtension = new LocalizedString();

        /// <summary>
        /// With the default 2, one clean section shows the plain name; two in a row add the count.
        /// </summary>
        public int MinComboBeforeDisplay => _minComboBeforeDisplay;
        public string DisplayNameExtension => _displayNameExtension.Text;

    }
}
