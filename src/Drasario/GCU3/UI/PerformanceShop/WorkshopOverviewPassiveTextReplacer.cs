/*
 * Points a localized text at a passive's description and keeps the passive's key and value
 * replacements applied to it. Awake finds the description for the configured id, sets the text's
 * id, applies the replacements, and subscribes so they are reapplied on every text change. If the
 * lookup fails or no text is linked, Awake logs an error and leaves the text untouched.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.UI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Localization;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.UI.PerformanceShop
{
    /// <summary>
    /// Component to display <see cref="PassiveBlueprint"/> dynamic values in passive description
    /// </summary>
    [UseVisualElements]
    public class WorkshopOverviewPassiveTextReplacer : UIBehaviour
    {
        /// <summary>
        /// Defaults to UniqueId.Invalid; it must be set in the inspector for Awake to find a
        /// description.
        /// </summary>
        [Tooltip("UniqueId of the displayed passive, for retrieval of dynamic values")]
        [SerializeField]
        [UniqueIdLinker(typeof(Drasario.GCU3.Catalogs.PassiveDescription))]
        private UniqueId _passive = UniqueId.Invalid;

        [Tooltip("LocalizedTextMeshPro that needs replacing the dynamic values %%xxx%%")]
        [SerializeField]
        private LocalizedTextMeshPro _textToUpdate;

        /// <summary>
        /// Stays null until Awake succeeds, and ApplyReplacements does nothing while it is null.
        /// </summary>
        private List<ReplacementStringKeyValue> _passiveReplacementStrings;

        // ----------------------------------------------------------------------------
        protected override void Awake()
        {
            base.Awake();

            PassiveDescription blueprintPassiveDescription = default;
            if(!IBuildableCatalog<PassiveCatalog, PassiveCatalogData, PassiveDescription>.TryRetrieveDescription(in _passive, out blueprintPassiveDescription))
            {
                IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.Passives>($"{nameof(WorkshopOverviewPassiveTextReplacer)} could not retrieve the {nameof(PassiveDescription)} for UniqueId {_passive}, verify setup!", this);
                return;
            }

            // Check that _textToUpdate is linked
            if (_textToUpdate == null)
            {
                IDrasarioLogger.LogError<Drasario.GCU3.GCU3Tags.Passives>($"{nameof(WorkshopOverviewPassiveTextReplacer)} has no linked _textToUpdate, verify setup!", this);
                return;
            }

            // Get Passive replacement strings from blueprint and set text
            _passiveReplacementStrings = blueprintPassiveDescription.Passive.GetReplacementStringKeys();

            // The text id is set before the replacements are added, so they apply to the passive's
            // own description.
            _textToUpdate.SetUniqueId(blueprintPassiveDescription.Passive.GetLocalizedDescription().Identifier);

            ApplyReplacements();
            // Subscribes only after the first apply. Later text changes, such as a language
            // switch, trigger ApplyReplacements again.
            _textToUpdate.OnTextValueChanged += OnTextValueChanged;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            _passiveReplacementStrings = null;

            // The guard lets destruction proceed when setup failed because no text was linked.
            if(_textToUpdate != null)
            {
                _textToUpdate.OnTextValueChanged -= OnTextValueChanged;
            }
        }

        // Methods --------------------------------------------------------------------
        private void ApplyReplacements()
        {
            if(_passiveReplacementStrings == null || _textToUpdate == null)
            {
                return;
            }

            foreach (ReplacementStringKeyValue passiveReplacement in _passiveReplacementStrings)
            {
                // Every key and value pair is re-added on each call, so each text change resubmits
                // the full set.
                _textToUpdate.AddReplacementString(passiveReplacement.Key, passiveReplacement.Value);
            }
        }

        // EVENTS ---------------------------------------------------------------------
        private void OnTextValueChanged()
        {
            ApplyReplacements();
        }
    }
}
