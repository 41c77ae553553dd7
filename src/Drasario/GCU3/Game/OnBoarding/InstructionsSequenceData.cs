using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Formatting.ReplacementString;
using Drasario.Core.Localization;
using Drasario.Serialization;

using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.OnBoarding
{
    /// <summary>
    /// Serialized content of one instruction page: title, body, background and an optional extra
    /// panel.
    /// </summary>
    public class InstructionsSequenceData
    {
        #region SerializableFields

        [DtdSerializeField] private LocalizedString _titleLocalizedString = new LocalizedString();
        [DtdSerializeField] private ReplaceableLocalizedString _bodyText = new ReplaceableLocalizedString();
        [DtdSerializeField] private AddressableReference _backgroundImageReference = AddressableReference.Default;

        /// <summary>
        /// If a particular language needs a specific bg to be displayed, then it is possible to map a languageUniqueId with a AddressableReference of an image bg.
        /// Leave this empty if all languages need the same background image.
        /// </summary>
        [DtdSerializeField, UniqueIdLinker(typeof(Drasario.Core.Localization.Localization))]
        private Dictionary<UniqueId, AddressableReference> _backgroundImageReferencesLanguageOverride = new();
        [DtdSerializeField] private AddressableReference _additionalPanelReference = AddressableReference.Default;

        #endregion

        #region public methods

        /// <summary>
        /// Only the title identifier is passed, while the body text is computed now, so body
        /// replacements are resolved at this moment.
        /// </summary>
        public InstructionsRuntimeInfos ComputeRuntimeParameters()
        {
            return new
                (
                    _titleLocalizedString.Identifier,
                    _bodyText.ComputeText(),
                    _backgroundImageReference,
                    _backgroundImageReferencesLanguageOverride,
                    _additionalPanelReference
                );
        }

        #endregion
    }
}
