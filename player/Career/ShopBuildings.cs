// The performance shop's buildings, as the project's assets hold them: France's shop's permissions (the save module
// settings' serialized flags: France's preset, and its edition: enter it, add, move and disassemble buildings, cancel
// a placement).
using Drasario.GCU3.Game.PerformanceShop;

namespace Drasario.Player.Career
{
    public static class ShopBuildings
    {
        public static readonly PermissionFlags FrancePermissions = PermissionsPreset.France | PermissionFlags.CanEnterEdition | PermissionFlags.AddBuildings
            | PermissionFlags.MoveBuildings | PermissionFlags.DisassembleBuildings | PermissionFlags.CanCancelBuildingPlacement;
    }
}
