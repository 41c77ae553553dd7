// The career's race from the performance shop, as the project's assets hold what it reads: the regions that the career's
// vehicle selection groups the cars by (one, Europe, of the vehicles' nationality), among the database manager's
// scriptable objects.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class CareerRace
    {
        public static ScriptableObject RegionSettingsContainer() => Asset("Drasario.GCU3.Game.RegionSettingsContainer", ("_regionSettings", new object[] {
            Asset("Drasario.GCU3.Game.RegionSettings", ("_uniqueId", 5401), ("_localizedName", F(("_identifier", "REGION_EUROPE"))),
                ("_nationalities", new object[] { VehicleData.Nationality })) }));
    }
}
