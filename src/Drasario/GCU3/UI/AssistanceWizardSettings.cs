#nullable enable

using System.Collections.Generic;
using Drasario.Core.Localization;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Holds the ordered list of assistance profiles; the first entry acts as the default.
    /// </summary>
    [UseVisualElements]
    public class AssistanceWizardSettings : ScriptableObject
    {
        [SerializeField]
        private List<AssistanceWizardInfos> _settings = new();
        public IReadOnlyList<AssistanceWizardInfos> Settings => _settings;

        /// <summary>
        /// Get the first Assistance Wizard Infos
        /// </summary>
        /// <returns>The first AssistanceWizardInfos. if no infos, return null</returns>
        public AssistanceWizardInfos? GetFirstAssistanceWizardInfos()
        {
            // Returns null on an empty list rather than throwing, so callers must handle a missing
            // profile.
            return _settings.Count > 0 ? _settings[0] : null;
        }
    }
}
