#nullable enable

using System;
using Drasario.Core.Localization;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// A set of informations regarding the assistances levels.
    /// </summary>
    [Serializable]
    public class AssistanceWizardInfos
    {
        /// <summary>
        /// Available steps for a given assistance.
        /// Numeric value directly used as saved setting value.
        /// </summary>
        public enum AssistanceStep
        {
            /// <summary>
            /// Values are stored as the saved setting, so renaming members is harmless but changing
            /// or reordering the numbers changes what existing saves mean.
            /// </summary>
            Off     = 0,
            Low     = 1,
            Med     = 2,
            Hight   = 3,
        }

        /// <summary>
        /// Available assistance wizard types.
        /// </summary>
        public enum AssistanceType
        {
            /// <summary>
            /// One entry per wizard profile; the settings list is expected to hold one
            /// AssistanceWizardInfos per type.
            /// </summary>
            Cruise,
            Dynamic,
            Sport,
        }

        [SerializeField]
        private AssistanceType _usedAssistanceType;
        public AssistanceType UsedAssistanceType => _usedAssistanceType;

        [SerializeField]
        private LocalizedString _nameLocalizedString = new();
        /// <summary>
        /// This profile name.
        /// </summary>
        public LocalizedString NameLocalizedString => _nameLocalizedString;

        [SerializeField]
        private LocalizedString _toolTipLocalizedString = new();
        /// <summary>
        /// Tooltip describing this profile.
        /// </summary>
        public LocalizedString ToolTipLocalizedString => _toolTipLocalizedString;

        /// <summary>
        /// Defaults to Off so a profile left unset in data applies no steering aid.
        /// </summary>
        [SerializeField]
        private AssistanceStep _steering = AssistanceStep.Off;
        /// <summary>
        /// Steering profile to apply.
        /// </summary>
        public int SteeringIndex => (int)_steering;

        /// <summary>
        /// The index getters expose the raw enum number, e.g. Med gives 2, so callers receive the
        /// saved value directly.
        /// </summary>
        [SerializeField]
        private AssistanceStep _braking = AssistanceStep.Off;
        /// <summary>
        /// Braking profile to apply.
        /// </summary>
        public int BrakingIndex => (int)_braking;

        [SerializeField]
        private AssistanceStep _drift = AssistanceStep.Off;
        /// <summary>
        /// Drift profile to apply.
        /// </summary>
        public int DriftIndex => (int)_drift;
    }
}
