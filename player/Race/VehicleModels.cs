// The vehicles' models as the project holds them: each vehicle's hierarchy (the free play's and the traffic's; the car's
// body, its art blank; the free play's with its cockpit's camera hotspot, where the shop's interior view sits), a prefab
// that Addressables loads by the GUID of its path, which the vehicle's description names.
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehicleModels
    {
        private static string HierarchyPath(int vehicle) => $"Assets/GCU3/Vehicles/{vehicle}/Hierarchy.prefab";

        /// <summary>The reference to the vehicle's hierarchy, as its description holds it (VehicleGraphics).</summary>
        public static Fields Hierarchy(int vehicle) => F(("_assetGUID", Guid(HierarchyPath(vehicle))));

        public static void Register()
        {
            foreach ((int vehicle, int _) in RaceSelection.Vehicles)
            {
                Prefab(HierarchyPath(vehicle), root => Obj("H_Cam_CockpitFar", root.transform));
            }
            Prefab(HierarchyPath(Traffic.Vehicle), root => { });
        }
    }
}
