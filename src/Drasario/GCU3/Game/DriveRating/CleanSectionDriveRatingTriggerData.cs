/*
 * Holds the clean-section length, in the units of the track length the trigger multiplies
 * normalized distance by; defaults to 106.
 */
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.Game.DriveRating
{
    public sealed class CleanSectionDriveRatingTriggerData : IDriveRatingTriggerData
    {
        #region FIELDS

        [SerializeField, Header("Clean Section")]
        private float _sectionLength = 106;

        #endregion

        #region PROPERTIES

        public float SectionLength => _sectionLength;
        #endregion
    }
}
