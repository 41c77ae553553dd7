using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using System;
using System.Linq;

namespace Drasario.GCU3.Game
{
    /// <summary>
    /// Static helpers that check whether a building category can be docked and that edit the owned
    /// buildings in the player's save.
    /// </summary>
    public static class BuildingHelper
    {
        #region Saves and conditions
        /// <summary>
        /// Returns true if the building with this category id is dockable
        /// </summary>
        public static bool IsBuildingDockable(BuildingCategory buildingCategory)
        {
            return BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<Catalogs.BuildingCatalog>().Data.Configuration.DockableCategories.Contains(buildingCategory);
        }
        /// <summary>
        /// Returns true if the building is dockable
        /// </summary>
        public static bool IsBuildingDockable(IBuilding building)
        {
            return IsBuildingDockable(building.BuildingSaveData);
        }

        /// <summary>
        /// Checks the category stored in the save data, not the blueprint's.
        /// </summary>
        public static bool IsBuildingDockable(GCU3BuildingSaveData buildingSaveData)
        {
            return IsBuildingDockable(buildingSaveData.BuildingCategory);
        }

        /// <summary>
        /// Adds the building defined by its <see cref="BuildingBlueprint"/> to player's owned buildings.
        /// </summary>
        /// <param name="building">The building to add</param>
        /// <returns>Whether the building was successfully added or not.</returns>
        public static bool AddOwnedBuildingToSave(IBuilding building, bool bought)
        {
            // A building is always stored as Disassembled when it goes into the owned list; this
            // overwrites the phase on the shared save data.
            building.BuildingSaveData.Phase = BuildingPhase.Disassembled;

            GCU3PlayerSaveModule playerModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>();
            playerModule.PlayerSaveData.OwnedBuildings.AddBuildingSaveData(building.BuildingSaveData, bought);
            // Always returns true; a failed add does not show up here.
            return true;
        }

        /// <summary>
        /// Removes the building defined by its <see cref="BuildingBlueprint"/> from player's owned buildings.
        /// </summary>
        /// <param name="building">The building to remove</param>
        /// <returns>Whether the building was successfully removed or not.</returns>
        public static bool RemoveOwnedBuildingFromSave(IBuilding building)
        {
            GCU3PlayerSaveModule playerModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3PlayerSaveModule>();
            // The result comes straight from TryRemove, so false means the data was not in the
            // owned list.
            return playerModule.PlayerSaveData.OwnedBuildings.TryRemoveBuildingSaveData(building.BuildingSaveData);
        }

        #endregion
        #region Asset Address
        /// <summary>
        /// Retrieves the <see cref="AddressableReference"/> using the building blueprint.
        /// </summary>
        public static AddressableReference GetAssetReference(UniqueId blueprintUId)
        {
            // The TryGet result is ignored; when no blueprint matches, blueprint keeps its out
            // default before the dereference.
            BaseSceneSingleton<DatabaseManager>.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(blueprintUId, out BuildingBlueprint blueprint);
            return blueprint.BuildingReference;
        }

        #endregion
    }
}
