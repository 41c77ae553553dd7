using Drasario.Core;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Catalogs;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Used to override current Quality Level and apply <see cref="VehicleActorLODSettings"/> anyway to some <see cref="VehiclePart"/>.
    /// This allows customizing assets bundles path formatting for specific <see cref="VehiclePart"/>.
    /// Or to ask not loading them anymore
    /// </summary>
    [Serializable]
    public class VehiclePartsLODSettingsOverride
    {
        /// <summary>
        /// Both styles are checked by different callers: HasPart looks only for Remove, the address
        /// lookup only for PathFormatting.
        /// </summary>
        public enum OverrideStyle
        {
            // Asset should use an overridden path formatting
            PathFormatting,
            // Asset should not be loaded specifically on this Quality
            Remove,
        }

        /// <summary>
        /// Only a label for the editor list; an empty name falls back to the type name.
        /// </summary>
        [SerializeField]
        private string _name = "";

        [SerializeField]
        [UniqueIdLinker(typeof(VehiclePartTypeDescription))]
        private List<UniqueId> _partsTypes = new List<UniqueId>();

        [SerializeField]
        private OverrideStyle _overrideStyle;

        /// <summary>
        /// Read only when the style is PathFormatting; if it is left empty, the global formatting
        /// applies.
        /// </summary>
        [SerializeField]
        private string _overriddenBundlePathFormatting = string.Empty;

        public string OverriddenBundlePathFormatting => _overriddenBundlePathFormatting;

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(_name))
            {
                return _name;
            }
            return base.ToString();
        }

        public bool GetOverrideStyle(VehiclePartTypeDescription partTypeDescription, ref OverrideStyle overrideStyle)
        {
            // Matching is by unique id, so a part type listed twice in one entry behaves the same
            // as once.
            if(_partsTypes.Contains(partTypeDescription.UniqueId))
            {
                // The ref value is left untouched when there is no match, so callers keep the
                // previous entry's style.
                overrideStyle = _overrideStyle;
                return true;
            }

            return false;
        }
    }
}
