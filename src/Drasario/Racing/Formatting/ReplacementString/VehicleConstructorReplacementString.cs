/*
 * Replacement-string entry that yields a vehicle constructor's display name. It looks up the
 * serialized id in the vehicle catalog's configuration at text time, so renaming the constructor
 * changes the output without touching this entry.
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
    [MenuPath("Vehicle/Constructor Name")]
    public class VehicleConstructorReplacementString : IReplacementString
    {
        [DtdSerializeField, UniqueIdLinker(typeof(VehicleConstructor))]
        private UniqueId _vehicleConstructorId = UniqueId.Invalid;

        /// <summary>
        /// Logs and returns an empty string when the catalog is not loaded or no constructor
        /// matches the id, so callers get empty text instead of an exception.
        /// </summary>
        public override string ComputeText()
        {
            var catalog = DatabaseManager.Instance.GetCatalog<VehicleCatalog>();
            if (catalog == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "No VehicleCatalog");
                return string.Empty;
            }

            var constructor = catalog.Data.Configuration.FindConstructor(_vehicleConstructorId);
            if (constructor == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Can't find constructor of id");
                return string.Empty;
            }

            return constructor.Name;
        }

        /// <summary>
        /// Only checks that an id has been assigned, not that it resolves; a stale id passes here
        /// and fails later in ComputeText.
        /// </summary>
        public override bool IsValid()
        {
            return _vehicleConstructorId != UniqueId.Invalid;
        }
    }
}
