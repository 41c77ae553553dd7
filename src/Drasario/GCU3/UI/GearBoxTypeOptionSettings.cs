using Drasario.Core.Localization;
using Drasario.GCU3.Game.Save;
using Drasario.Vehicle;
using System;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Option class to hold the resulting enum of a GearBox to challenge and an human readable string
    /// </summary>
    [Serializable]
    public sealed class GearBoxTypeOptionSettings : ILocalizedOptionSettings<GearBoxType>
    {
        // Public properties ================================================================

        #region Public properties

        /// <summary>
        /// The localized string for the GearBox type to challenge
        /// </summary>
        public LocalizedString LocalizedString => _localizedString;

        /// <summary>
        /// The resulting enum type for the GearBox type to challenge
        /// </summary>
        public GearBoxType Option => _gearBoxType;

        #endregion Public properties

        // Private Members ================================================================

        #region Private Members

        [SerializeField]
        private GearBoxType _gearBoxType = default;

        /// <summary>
        /// Created with a default instance so the property never returns null before the inspector
        /// assigns one.
        /// </summary>
        [SerializeField]
        private LocalizedString _localizedString = new LocalizedString();

        #endregion Private Members
    }
}
