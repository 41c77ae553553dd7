/*
 * Deletable computation data for vehicle characteristics: builds DynamicSettings from optional
 * parameters, reports a level per DynamicCharacteristic, and updates characteristics or a given
 * DynamicSettings.
 */
using Drasario.Common;
using Drasario.Racing.Catalogs;
using Drasario.Vehicle;

namespace Drasario.Racing.Vehicle.Characteristics
{
    public interface IVehicleCharacteristicsComputationData : IDeletable
    {
        DynamicSettings ConstructDynamicSettings(object optionalParameters = null);

        float GetDynamicLevel(DynamicCharacteristic dynamicCharacteristic);
        
        void UpdateCharacteristics();
        void UpdateDynamicSettings(DynamicSettings dynamicSettings);
    }
}
