// The vehicle physics catalog's data in Database.db: the vehicles' physics descriptions (none yet: a vehicle's
// _physicsDescriptionId names one of Descriptions), and the configuration with no context shared by all vehicles.
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class VehiclePhysicsData
    {
        /// <summary>The physics descriptions, each a VehiclePhysicsDescription.</summary>
        private static object[] Descriptions() => new object[0];

        public static Fields Data() => CatalogData(Descriptions(), Description("Drasario.Racing.Catalogs.VehiclePhysicsConfigurationDescription"));
    }
}
