/*
 * Passive price modifier for vehicles of one nationality. The caller passes a vehicle model's
 * UniqueId, which is looked up in the vehicle catalog. The computation applies only when that
 * model's nationality id equals the configured one. A non-UniqueId argument, an unknown model or
 * any missing link down to the nationality returns 0.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVehicleNationalityPrice : IValueModifierPassive
    {
        [DtdSerializeField]
        [Tooltip("Identifier of the target vehicle nationality this modifier applies to.")]
        [UniqueIdLinker(typeof(VehicleNationality))]
        private UniqueId _vehicleNationalityId;

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            if (optionalObject != null && optionalObject is UniqueId)
            {
                UniqueId vehicleCatalogUniqueId = (UniqueId) optionalObject;
                
                var vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                    .GetCatalog<VehicleCatalog>();
                // The id is treated as a vehicle model id, so the nationality comes from the
                // model's description rather than from the caller.
                VehicleModel vehicleModel = vehicleCatalog.FindVehicleModel(vehicleCatalogUniqueId);
                // A model that cannot be found, or one whose description, gameplay data or
                // nationality is missing, cannot match and returns 0.
                if (vehicleModel == null ||
                    vehicleModel.VehicleDescription == null ||
                    vehicleModel.VehicleDescription.Gameplay == null ||
                    vehicleModel.VehicleDescription.Gameplay.Nationality == null)
                {
                    return 0;
                }
                
                UniqueId vehicleNationalityId = vehicleModel.VehicleDescription.Gameplay.Nationality.UniqueId;
                
                if (_vehicleNationalityId != vehicleNationalityId)
                    return 0;
            }
            else
            {
                return 0;
            }

            return MakeFinalComputation(currentValue);
        }
    }
}
