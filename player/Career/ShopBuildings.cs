// The performance shop's buildings, as the project's assets hold them: France's shop's permissions (the save module
// settings' serialized flags: France's preset, and its edition: enter it, add, move and disassemble buildings, cancel
// a placement), and the buildings' prefabs (the part workshop's, blank), loaded by the GUID of their paths.
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class ShopBuildings
    {
        public const string PartWorkshopPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop.prefab";

        public static readonly PermissionFlags FrancePermissions = PermissionsPreset.France | PermissionFlags.CanEnterEdition | PermissionFlags.AddBuildings
            | PermissionFlags.MoveBuildings | PermissionFlags.DisassembleBuildings | PermissionFlags.CanCancelBuildingPlacement;

        /// <summary>The building selection's preview: its camera (with the render pipeline's camera), building and lighting roots.</summary>
        public static void Preview(GameObject root) =>
            Add(((Component)Get(AddWired(root, "Drasario.GCU3.Game.BuildingPreview.BuildingPreview", 1), "_camera")).gameObject, "Drasario.Graphics.DrasarioSRPCamera");

        public static void Register() => Prefab(PartWorkshopPath, root => AddWired(root, "Drasario.GCU3.Game.PerformanceShop.PartWorkshop", 1));
    }
}
