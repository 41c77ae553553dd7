/*
 * Catalog that gives its database data and checks for or finds vehicle models by unique id.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    public interface IVehicleCatalog : IBaseCatalog
    {
        IDatabaseData GetData();

        bool ContainsVehicleModel(UniqueId vehicleModelUniqueId);
        VehicleModel FindVehicleModel(UniqueId modelUid);
    }
}
