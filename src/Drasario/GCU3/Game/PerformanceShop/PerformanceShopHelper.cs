/*
 * Static helpers that read a performance shop's save data and the BuildingCatalog to answer
 * questions about buildings and docking: whether a building rank is locked, how many buildings are
 * constructed or deployable, how many grid extensions were bought, whether a blueprint may be
 * built, and where a vehicle should dock. Docking goes through ComputeDockPolicy, which gives each
 * dockable building a VehicleDockPolicy. SelectBestDockCandidate keeps the lowest-valued policy
 * and breaks ties by rank. RetrieveAllDockCandidates instead returns every candidate paired with
 * its policy and leaves the choice to the caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.GCU3.AI;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Inputs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;
using Unity.Entities;
using Drasario.Core.FileSystem;
using Drasario.Core;
using GTSProfile;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public static class PerformanceShopHelper
    {
        /// <summary>
        /// Separator used to split the pending-reward context string into its parts in
        /// RetrieveBuildingPendingRewards.
        /// </summary>
        public static readonly char ContextsSeparator = '$';

        public static List<RewardList> RetrieveBuildingPendingRewards(GCU3PerformanceShopSaveData shopOwnerProfile, string pendingRewardContext)
        {
            var pendingRewardLists = new List<RewardList>();

            var splitted = pendingRewardContext.Split(ContextsSeparator);

            foreach (var s in splitted)
            {
            }

            return pendingRewardLists;
        }

        #region Building

        /// <summary>
        /// Resolves the save data to its catalog rank in two steps: category to building group,
        /// then blueprint id and rank to a BuildingBlueprintRank. Any failed lookup, including null
        /// input, logs an error and returns false, so unresolvable data counts as not locked.
        /// </summary>
        public static bool IsRankLockedOnBuilding(GCU3BuildingSaveData buildingSaveData)
        {
            if (buildingSaveData == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>("PerformanceShopHelper", "SaveData is null");
                return false;
            }

            if (!DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetDescriptionOfCategory(buildingSaveData.BuildingCategory, out var buildingGroup))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>("PerformanceShopHelper",
                    $"Couldn't retrieve BuildingGroup of category : {buildingSaveData.BuildingCategory}");
                return false;
            }

            if (!buildingGroup.TryGetBlueprintRank(buildingSaveData.BlueprintUID, buildingSaveData.Rank, out var blueprintRank))
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>("PerformanceShopHelper",
                    $"Couldn't retrieve BuildingBlueprintRank for Blueprint of id {buildingSaveData.BlueprintUID} and rank {buildingSaveData.Rank}");
                return false;
            }

            return IsRankLockedOnBuilding(blueprintRank, buildingSaveData);
        }

        /// <summary>
        /// A rank with no lock conditions is never locked. Otherwise it stays locked until the
        /// building profile records the rank's UniqueId as unlocked.
        /// </summary>
        public static bool IsRankLockedOnBuilding(BuildingBlueprintRank buildingBlueprintRank, GCU3BuildingSaveData buildingProfile)
        {
            if (!buildingBlueprintRank.HasLockConditions)
            {
                return false;
            }

            return buildingProfile.HasUnlockedRank(buildingBlueprintRank.UniqueId) == false;
        }

        public static int CountPurchasedBuildings(GCU3PerformanceShopSaveData shopOwnerProfile, BuildingBlueprint buildingBlueprint)
        {
            if (buildingBlueprint == null)
            {
                return 0;
            }

            BuildingBlueprintRank blueprintRank = buildingBlueprint.GetBlueprintRank(0);

            return 0;
        }

        /// <summary>
        /// Counts every saved building of this blueprint whose phase is deployed in the shop.
        /// Several instances of one blueprint each count once.
        /// </summary>
        public static int CountConstructedBuildings(GCU3PerformanceShopSaveData shopOwnerProfile, BuildingBlueprint buildingBlueprint)
        {
            return shopOwnerProfile.Buildings.FindAll(profile => profile.BlueprintUID == buildingBlueprint.UniqueId
                                                                                    && profile.Phase.IsDeployedInShop()).Count;
        }

        /// <summary>
        /// Treats the shop grid as tiles of ExtensionsSizeX by ExtensionsSizeZ cells and counts the
        /// tiles the player bought beyond the default layout. It only applies to the
        /// ConstructibleExtensions expansion type; any other type logs an error and returns 0.
        /// </summary>
        public static int CountConstructedExtensions(IGTSJobsOwnerProfile shopOwnerProfile)
        {
            GTSPerformanceShopProfile shopProfile = shopOwnerProfile.PerformanceShopProfile;
            PerformanceShopSettings shopSettings = GetPerformanceShopSettings(shopOwnerProfile);
            if (shopSettings.ExpansionType == PerformanceShopSettings.ShopExpansionType.ConstructibleExtensions)
            {
                int extensionX = shopSettings.ExtensionsSizeX;
                int extensionZ = shopSettings.ExtensionsSizeZ;
                int extensionSize = extensionX * extensionZ;

                // A grid that is not a whole multiple of the extension size is only logged. The
                // integer divisions below then drop the leftover partial row or column of cells.
                if ((shopSettings.GridSizeX % extensionX != 0) || (shopSettings.GridSizeZ % extensionZ != 0))
                {
                    Drasario.Common.Logger.LogError("PerformanceShopHelper", "That's weird : extensions are not fitting in the whole grid as a pattern.");
                }

                int xLength = (shopSettings.GridSizeX / extensionX);
                int zLength = (shopSettings.GridSizeZ / extensionZ);
                // Default extensions are the default purchased rectangle's area divided by one
                // extension's area. For example, a default span of 8 by 4 cells with 4 by 4
                // extensions gives 32 / 16 = 2.
                int defaultExtensions =
                    ((shopSettings.DefaultLayoutSettings.MaxPurchasedCellX - shopSettings.DefaultLayoutSettings.MinPurchasedCellX) *
                  (shopSettings.DefaultLayoutSettings.MaxPurchasedCellZ - shopSettings.DefaultLayoutSettings.MinPurchasedCellZ)) / extensionSize;

                int purchaseExtensions = 0;
                var cells = shopProfile.GridProfile.CellProfiles;
                // Each tile is sampled at its corner cell (idX * extensionX, idZ * extensionZ).
                // For example, a 12 by 12 grid with 4 by 4 extensions checks the 3 by 3 cells at
                // 0, 4 and 8 on each axis. A tile counts as purchased when that one cell is.
                for (int idX = 0; idX < xLength; idX++)
                {
                    for (int idZ = 0; idZ < zLength; idZ++)
                    {
                        if (cells[idX * extensionX, idZ * extensionZ].Purchased)
                            purchaseExtensions++;
                    }
                }

                // Default tiles are also marked purchased in the grid, so they are subtracted to
                // leave only the extra purchases.
                return purchaseExtensions - defaultExtensions;
            }
            else
            {
                Drasario.Common.Logger.LogError("PerformanceShopHelper",
                    "This doesn't make much sense to call that method when expansion type is not 'ConstructibleExtensions' anymore. Check that !");
                return 0;
            }
        }

        /// <summary>
        /// A building counts as deployable when it is in the Disassembled phase, meaning it is
        /// owned but not placed. This uses the same test as GetDeployableBuildingsProfiles, but
        /// stops at the first match.
        /// </summary>
        public static bool HasDeployableBuildingProfile(GCU3PerformanceShopSaveData shopSaveData, BuildingBlueprint buildingBlueprint)
        {
            return shopSaveData.Buildings.Exists(profile => profile.BlueprintUID == buildingBlueprint.UniqueId && profile.Phase == BuildingPhase.Disassembled);
        }

        public static List<GCU3BuildingSaveData> GetDeployableBuildingsProfiles(GCU3PerformanceShopSaveData shopSaveData, BuildingBlueprint buildingBlueprint)
        {
            return shopSaveData.Buildings.FindAll(profile => profile.BlueprintUID == buildingBlueprint.UniqueId && profile.Phase == BuildingPhase.Disassembled);
        }

        /// <summary>
        /// Returns how many disassembled buildings of this blueprint exist and outputs the one with
        /// the highest Rank. Because the comparison is strict, the first of several equal ranks
        /// wins. Starting from int.MinValue lets any rank win the first comparison, and
        /// bestDeployable stays null when the list is empty.
        /// </summary>
        public static int CountDeployableBuildings(GCU3PerformanceShopSaveData shopSaveData, BuildingBlueprint buildingBlueprint, out GCU3BuildingSaveData bestDeployable)
        {
            bestDeployable = null;
            int bestRank = int.MinValue;

            var deployableBuildings = GetDeployableBuildingsProfiles(shopSaveData, buildingBlueprint);

            for (var i = 0; i < deployableBuildings.Count; ++i)
            {
                if (deployableBuildings[i].Rank > bestRank)
                {
                    bestDeployable = deployableBuildings[i];
                    bestRank = bestDeployable.Rank;
                }
            }

            return deployableBuildings.Count;
        }

        /// <summary>
        /// currentConstructed is filled in either way. The return value says whether the blueprint
        /// limits its instances.
        /// </summary>
        public static bool ComputeBuildingConstructionLimit(GCU3PerformanceShopSaveData shopOwnerProfile, BuildingBlueprint buildingBlueprint, out int currentConstructed, out int constructionLimit)
        {
            currentConstructed = CountConstructedBuildings(shopOwnerProfile, buildingBlueprint);

            if (buildingBlueprint.AreInstancesLimited)
            {
                BuildingBlueprintRank blueprintRank = buildingBlueprint.GetBlueprintRank(0);

                constructionLimit = 0;

                return true;
            }
            else
            {
                // Unlimited blueprints report int.MaxValue as their limit, so a caller comparing
                // currentConstructed against it never reaches the cap.
                constructionLimit = int.MaxValue;
                return false;
            }
        }

        /// <summary>
        /// Scans every catalog description for the blueprint, and the first matching blueprint
        /// decides the result. The description's conditions are checked before the blueprint's own,
        /// and a null condition set means no restriction. An id found nowhere returns false.
        /// </summary>
        public static bool IsBuildingBlueprintConstructible(in UniqueId buildingBlueprintUniqueId)
        {
            var catalogData = DatabaseManager.Instance.GetCatalog<BuildingCatalog>().Data;

            foreach (var description in catalogData.Descriptions)
            {
                foreach (var blueprint in description.BuildingBlueprints)
                {
                    if (blueprint.UniqueId != buildingBlueprintUniqueId)
                    {
                        continue;
                    }

                    if (description.ConstructabilityConditions != null && !description.ConstructabilityConditions.Evaluate())
                    {
                        return false;
                    }

                    return blueprint.ConstructabilityConditions == null || blueprint.ConstructabilityConditions.Evaluate();
                }
            }

            return false;
        }

        #endregion

        #region Dockable buildings

        /// <summary>
        /// Returns the VehicleDock building where the input vehicle is currently docked.
        /// Might be null, if the vehicle isn't docked
        /// </summary>
        public static GCU3BuildingDockableSaveData GetVehicleCurrentDock(GCU3PerformanceShopSaveData shopProfile, int vehicleUID)
        {
            // Only deployed dockable buildings count, so a disassembled or previewed dock that
            // still holds the vehicle's id is ignored. Returns the first match.
            return shopProfile.Buildings.Find(profile => profile is GCU3BuildingDockableSaveData && profile.Phase.IsDeployedInShop() && ((GCU3BuildingDockableSaveData)profile).DockedUId == vehicleUID) as GCU3BuildingDockableSaveData;
        }

        public static bool HasMaxVehiclesInPerformanceShop(GCU3PerformanceShopSaveData shopProfile)
        {
            int vehiclesInShopCount = GetCurrentlyDockedVehiclesUID(shopProfile).Count;

            return true;
        }

        /// <summary>
        /// Might return null, including if you're trying to dock a vehicle that is already somewhere (that's why you should probably go along buildings when you wanna switch vehicle) 
        /// </summary>
        public static GCU3BuildingDockableSaveData SelectBestDockCandidate(GCU3PerformanceShopSaveData shopOwnerProfile, int vehicleUID, out VehicleDockPolicy dockPolicy)
        {
            // Every dockable building in the shop is a candidate.
            List<GCU3BuildingDockableSaveData> candidateDocks = shopOwnerProfile.Buildings.ConvertAllSubClassOf<GCU3BuildingDockableSaveData>();
            return SelectBestDockCandidate(shopOwnerProfile, vehicleUID, out dockPolicy, candidateDocks);
        }

        public static GCU3BuildingDockableSaveData SelectBestDockCandidateWithBuildingId(GCU3PerformanceShopSaveData shopOwnerProfile, int vehicleUID, out VehicleDockPolicy dockPolicy,
            int buildingId)
        {
            // Narrows the candidates to buildings whose BlueprintUID equals buildingId before
            // choosing.
            List<GCU3BuildingDockableSaveData> candidateDocks = shopOwnerProfile.Buildings.ConvertAllSubClassOf<GCU3BuildingDockableSaveData>();
            candidateDocks.RemoveAll(profile => profile.BlueprintUID != buildingId);
            return SelectBestDockCandidate(shopOwnerProfile, vehicleUID, out dockPolicy, candidateDocks);
        }

        /// <summary>
        /// Unlike SelectBestDockCandidate, this keeps Forbidden docks in the result and does not
        /// downgrade Dock_OnEmpty when the shop is full.
        /// </summary>
        public static List<Pair<GCU3BuildingDockableSaveData, VehicleDockPolicy>> RetrieveAllDockCandidates(GCU3PerformanceShopSaveData shopProfile, int vehicleUID)
        {
            List<GCU3BuildingDockableSaveData> candidateDocks = shopProfile.Buildings.ConvertAllSubClassOf<GCU3BuildingDockableSaveData>();
            return RetrieveAllDockCandidates(vehicleUID, candidateDocks);
        }

        public static List<int> GetCurrentlyDockedVehiclesUID(GCU3PerformanceShopSaveData shopProfile)
        {
            var dockedVehicles = new List<int>();
            var vehicleDocks = shopProfile.Buildings.ConvertAllSubClassOf<GTSBuildingDockableProfile>();
            foreach (GTSBuildingDockableProfile dockProfile in vehicleDocks)
            {
                int vehicleID = dockProfile.DockedUID;
            }

            return dockedVehicles;
        }

        #endregion

        #region Misc

        /// <summary>
        /// Array.FindLast returns the last rank in RanksArray flagged AvailableInGame, which is the
        /// highest rank if the array is ordered by rank. It returns the type's default value when
        /// no rank is available.
        /// </summary>
        public static BuildingBlueprintRank GetHighestAvailableRank(BuildingBlueprint blueprint)
        {
            return Array.FindLast(blueprint.RanksArray, rank => rank.AvailableInGame);
        }

        public static PerformanceShopSettings GetPerformanceShopSettings(IGTSJobsOwnerProfile ownerProfile)
        {
            return null;
        }

        #endregion

        #region PRIVATES

        /// <summary>
        /// Lower VehicleDockPolicy values are preferred. The loop keeps only the candidates that
        /// share the lowest policy seen so far, and Forbidden candidates are never kept.
        /// </summary>
        private static GCU3BuildingDockableSaveData SelectBestDockCandidate(GCU3PerformanceShopSaveData shopOwnerProfile, int vehicleUID, out VehicleDockPolicy dockPolicy,
            List<GCU3BuildingDockableSaveData> candidateDocks)
        {
            GCU3BuildingDockableSaveData bestCandidate = null;
            dockPolicy = VehicleDockPolicy.Forbidden;

            // The vehicle has no current dock and the shop is at its vehicle limit, so docking it
            // into an empty dock would add a vehicle the shop has no room for.
            var cannotDockOnEmpty = GetVehicleCurrentDock(shopOwnerProfile, vehicleUID) == null && HasMaxVehiclesInPerformanceShop(shopOwnerProfile);

            var candidateDockCollection = new List<GCU3BuildingDockableSaveData>();
            for (int i = 0; i < candidateDocks.Count; i++)
            {
                var currentDockPolicy = ComputeDockPolicy(candidateDocks[i], vehicleUID);
                if (currentDockPolicy == VehicleDockPolicy.Dock_OnEmpty && cannotDockOnEmpty)
                {
                    // vehicle is actually not compatible since nothing will happen
                    currentDockPolicy = VehicleDockPolicy.Forbidden;
                }

                // A strictly better policy throws away the earlier candidates. For example, after
                // an Idle dock (Dock_OnEmpty = 5), a Functionning dock (Dock_AutoSwitch = 10) is
                // skipped, while a dock already holding the vehicle (AlreadyDocked = 0) replaces
                // the whole list.
                if (currentDockPolicy < dockPolicy)
                {
                    dockPolicy = currentDockPolicy;
                    candidateDockCollection.Clear();
                    candidateDockCollection.Add(candidateDocks[i]);
                }
                else if (currentDockPolicy == dockPolicy && currentDockPolicy != VehicleDockPolicy.Forbidden)
                {
                    candidateDockCollection.Add(candidateDocks[i]);
                }
            }

            // Doesn't exist OR is nicer without exception looking for the best fit
            if (candidateDockCollection.Count == 1)
            {
                bestCandidate = candidateDockCollection[0];
            }
            else if (candidateDockCollection.Count > 1)
            {
                // Ties on Dock_OnEmpty or Dock_AutoSwitch go to the highest Rank, with the
                // earliest winning on equal ranks. A PromptUser tie takes the first candidate.
                // More than one AlreadyDocked candidate reaches the throwing branch.
                switch (dockPolicy)
                {
                    case VehicleDockPolicy.Dock_OnEmpty:
                    case VehicleDockPolicy.Dock_AutoSwitch:
                        {
                            for (int i = 0; i < candidateDockCollection.Count; i++)
                            {
                                if (bestCandidate == null || bestCandidate.Rank < candidateDockCollection[i].Rank)
                                {
                                    bestCandidate = candidateDockCollection[i];
                                }
                            }

                            break;
                        }
                    case VehicleDockPolicy.PromptUser:
                        {
                            bestCandidate = candidateDockCollection[0];
                            break;
                        }
                    case VehicleDockPolicy.AlreadyDocked:
                    case VehicleDockPolicy.Forbidden:
                    default:
                        throw new ArgumentException();
                }
            }

            return bestCandidate;
        }

        /// <summary>
        /// Computes a policy for each candidate in input order, with no filtering or sorting.
        /// </summary>
        private static List<Pair<GCU3BuildingDockableSaveData, VehicleDockPolicy>> RetrieveAllDockCandidates(int vehicleUID, List<GCU3BuildingDockableSaveData> candidateDocks)
        {
            var candidateDockCollection = new List<Pair<GCU3BuildingDockableSaveData, VehicleDockPolicy>>();
            for (int i = 0; i < candidateDocks.Count; i++)
            {
                var currentDockPolicy = ComputeDockPolicy(candidateDocks[i], vehicleUID);
                candidateDockCollection.Add(new Pair<GCU3BuildingDockableSaveData, VehicleDockPolicy>(candidateDocks[i], currentDockPolicy));
            }

            return candidateDockCollection;
        }

        /// <summary>
        /// The checks run in a fixed order, so a dock already holding the vehicle reports
        /// AlreadyDocked even when its rank is locked or its phase would forbid docking. A rank
        /// lock is checked before the phase.
        /// </summary>
        private static VehicleDockPolicy ComputeDockPolicy(GCU3BuildingDockableSaveData dockBuildingProfile, int vehicleUID)
        {
            if (dockBuildingProfile.DockedUId == vehicleUID)
            {
                return VehicleDockPolicy.AlreadyDocked;  // NEVER change that order, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
            }

            if (IsRankLockedOnBuilding(dockBuildingProfile))
            {
                return VehicleDockPolicy.Forbidden;      // NEVER change that order, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
            }

            switch (dockBuildingProfile.Phase)
            {
                case BuildingPhase.Preview:
                case BuildingPhase.Disassembled:
                    {
                        return VehicleDockPolicy.Forbidden;     // NEVER change that order, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
                    }
                case BuildingPhase.Idle:
                    {
                        return VehicleDockPolicy.Dock_OnEmpty;  // NEVER change that order, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
                    }
                case BuildingPhase.Functionning:
                    {
                        return VehicleDockPolicy.Dock_AutoSwitch;   // NEVER change that order, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
                    }
                case BuildingPhase.ReDeploying:
                default:
                    return VehicleDockPolicy.PromptUser;    // if we forbid the docking, the vehicle will be stuck in storage. Having a broken run is not worth preventing the prompt. Comment this and add a bool arg if you want
            }
        }

        /// <summary>
        /// The numeric values set the order of preference, lowest first, that
        /// SelectBestDockCandidate relies on. Forbidden uses int.MaxValue so any other policy
        /// compares as better than it.
        /// </summary>
        public enum VehicleDockPolicy
        {
            AlreadyDocked = 0,      // NEVER change these numbers, the 'ComputeDockPolicy' in PerformanceShopSelectVehiclePanel relies heavily on it !
            Dock_OnEmpty = 5,
            Dock_AutoSwitch = 10,
            PromptUser = 15,
            Forbidden = int.MaxValue
        }

        #endregion

        public static readonly Vector3 DefaultCloseUpWantedAt = new Vector3(1, 0, 1);
        public static readonly float DefaultCloseUpDistanceRatio = 1;
        public static readonly int PERFORMANCE_SHOP_GRID_LAYER = 8;
    }
}
