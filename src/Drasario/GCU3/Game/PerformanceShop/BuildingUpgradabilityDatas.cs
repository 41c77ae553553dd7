/*
 * Works out whether a saved building can move up one blueprint rank and, if so, builds the
 * purchase context for that upgrade. The constructor stores the save data before calling Refresh,
 * which reads it to look up the blueprint in the building catalog. Refresh can be called again
 * later with a newer shop profile to recompute the result in place. Delete drops the held
 * references and empties the price dictionary.
 */
using Drasario.Common;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Purchase;

namespace Drasario.GCU3.Game.PerformanceShop {
    /// <summary>
    /// Implements IDeletable so that an owner can release the held references through Delete.
    /// </summary>
    public class BuildingUpgradabilityDatas : IDeletable {
        /// <summary> BuildingUpgradability saved at last proba </summary>
        private BuildingUpgradability _upgradability;

        /// <summary> The profile for the building about to be upgraded </summary>
        private GCU3BuildingSaveData _buildingSaveData;

        /// <summary>The rank the building will have after upgrade</summary>
        private BuildingBlueprintRank _rankAfterUpgrade;

        private GTSPurchaseContext _purchaseContext;


        private uint _purchaseNeededLevel;
        private uint _purchaseNeededEndurancePoints;
        private float _purchaseBuildDelay;

        private ConsumablesDictionary _purchasedPrices;


        // Properties

        /// <summary> BuildingUpgradability saved at last proba </summary>
        public BuildingUpgradability Upgradability { get => _upgradability; private set => _upgradability = value; }

        /// <summary> The profile for the building about to be upgraded </summary>
        public GCU3BuildingSaveData BuildingSaveData { get => _buildingSaveData; private set => _buildingSaveData = value; }

        /// <summary>The rank the building will have after upgrade</summary>
        public BuildingBlueprintRank RankAfterUpgrade { get => _rankAfterUpgrade; private set => _rankAfterUpgrade = value; }

        public GTSPurchaseContext PurchaseContext {
            get { return _purchaseContext; }
            private set { _purchaseContext = value; }
        }

        public uint PurchaseNeededLevel {
            get { return _purchaseNeededLevel; }
            private set { _purchaseNeededLevel = value; }
        }


        public uint PurchaseNeededEndurancePoints {
            get { return _purchaseNeededEndurancePoints; }
            private set { _purchaseNeededEndurancePoints = value; }
        }


        public float PurchaseBuildDelay {
            get { return _purchaseBuildDelay; }
            private set { _purchaseBuildDelay = value; }
        }

        public ConsumablesDictionary PurchasePrices {
            get { return _purchasedPrices; }
            private set { _purchasedPrices = value; }
        }


        /// <summary>
        /// BuildingSaveData must be set before Refresh runs, because Refresh reads the blueprint id
        /// from it.
        /// </summary>
        public BuildingUpgradabilityDatas(GCU3BuildingSaveData upgradeCandidate, GCU3PerformanceShopSaveData shopOwnerProfile) {
            BuildingSaveData = upgradeCandidate;
            Refresh(shopOwnerProfile);
        }


        public void Refresh(GCU3PerformanceShopSaveData shopOwnerProfile) {
            // When the blueprint id is not in the catalog, the error is logged and every field
            // keeps the value it had before this call.
            if (!DatabaseManager.Instance.GetCatalog<BuildingCatalog>().TryGetBlueprintOfId(_buildingSaveData.BlueprintUID, out BuildingBlueprint blueprint)) {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop.Building>(GetType().Name, $"Cound't retrieve Blueprint of id {_buildingSaveData.BlueprintUID}");
                return;
            }

            // Ranks are indexed from zero. With four ranks, a building at rank 2 gets rank 3,
            // while one at rank 3 asks for index 4, which is not below the count, so
            // RankAfterUpgrade becomes null.
            int rankAfterUpgrade = BuildingSaveData.Rank + 1;
            RankAfterUpgrade = rankAfterUpgrade < blueprint.GetRanksCount() ? blueprint.GetBlueprintRank(rankAfterUpgrade) : null;
            // A next rank that is not available in game is reported the same way as having no next
            // rank: Impossible_MaxRank with a null RankAfterUpgrade.
            if (RankAfterUpgrade == null || !RankAfterUpgrade.AvailableInGame) {
                Upgradability = BuildingUpgradability.Impossible_MaxRank;
                RankAfterUpgrade = null;
                return;
            }

            Upgradability = BuildingUpgradability.Possible;
            // The number of buildings of this blueprint that the shop already owns goes into the
            // purchase context.
            int shopBuildingCount = PerformanceShopHelper.CountPurchasedBuildings(shopOwnerProfile, blueprint);
            PurchaseContext = PurchaseContextFactory.GenerateContextBuilding(RankAfterUpgrade, shopBuildingCount, BuildingSaveData, shopOwnerProfile);
        }

        public void Delete() {
            _buildingSaveData = null;
            _rankAfterUpgrade = null;
            _purchaseContext = null;
            if (_purchasedPrices != null) {
                _purchasedPrices.Clear();
                _purchasedPrices = null;
            }
        }
    }
}
