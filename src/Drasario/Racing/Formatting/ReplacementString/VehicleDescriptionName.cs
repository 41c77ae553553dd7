/*
 * Replacement-string entry that yields a vehicle description's display name, optionally prefixed
 * by its constructor name. The description is resolved from the vehicle catalog each time the text
 * is computed, and it supports preview.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Formatting.ReplacementString;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

using UnityEngine;

namespace Drasario.Racing.Formatting.ReplacementString
{
    [MenuPath("Vehicle/Vehicle Description Name")]
    public class VehicleDescriptionName : IReplacementString
    {
        public override bool CanPreview => true;

        [DtdSerializeField, UniqueIdLinker(typeof(VehicleDescription))]
        private UniqueId _vehicleDescriptionId = UniqueId.Invalid;

        /// <summary>
        /// When true, the constructor name and a space are placed before the vehicle name.
        /// </summary>
        [DtdSerializeField]
        private bool _showConstructor = true;

        /// <summary>
        /// Logs and returns an empty string when the catalog or the description is missing;
        /// otherwise it builds the name from the description's gameplay data.
        /// </summary>
        public override string ComputeText()
        {
            var catalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            if (catalog == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "No VehicleCatalog");
                return string.Empty;
            }

            var description = catalog.FindVehicleDescription(_vehicleDescriptionId);
            if (description == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "No VehicleDescription " + _vehicleDescriptionId);
                return string.Empty;
            }

            // Example: with constructor "Brand" and name "Model" the result is "Brand Model"; with
            // the flag off it is just "Model". The trailing space lives inside the prefix, so no
            // stray space appears when the prefix is empty.
            string constructorName = _showConstructor ? $"{description.Gameplay.Constructor.Name} " : string.Empty;
            return $"{constructorName}{description.Gameplay.Name}";
        }

        /// <summary>
        /// Only checks that an id is set, not that the catalog contains it.
        /// </summary>
        public override bool IsValid()
        {
            return _vehicleDescriptionId != UniqueId.Invalid;
        }
    }
}
