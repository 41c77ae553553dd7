/*
 * Wraps a part type's influence settings and finds the leveled influences for a given
 * characteristic.
 */
using Drasario.Core;
using Drasario.Serialization;
using JetBrains.Annotations;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeDynamicInfluences
    {
        [DtdSerializeField]
        private VehiclePartTypeInfluences _vehiclePartTypeInfluences = new VehiclePartTypeInfluences();

        public VehiclePartTypeInfluences VehiclePartTypeInfluences => _vehiclePartTypeInfluences;

        /// <summary>
        /// Linear search that returns the first entry for the characteristic and ignores later
        /// duplicates; it returns null when no entry exists.
        /// </summary>
        public VehicleLeveledInfluences FindLeveledInfluences(DynamicCharacteristic characteristic)
        {
            foreach (VehicleLeveledInfluences influence in _vehiclePartTypeInfluences.Influences)
            {
                if (influence.Characteristic == characteristic)
                {
                    return influence;
                }
            }
            return null;
        }
    }
}
