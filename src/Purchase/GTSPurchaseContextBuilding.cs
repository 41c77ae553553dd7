/*
 * Purchase context for a building blueprint rank that always uses a count of 1 and no instant
 * purchase, and stores the building save data with the rank.
 */
using Drasario.Core.Events;
using UnityEngine;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Catalogs;

namespace Purchase
{
	public class GTSPurchaseContextBuilding: GTSPurchaseContext
	{
		private GCU3BuildingSaveData _buildingProfile;
		private BuildingBlueprintRank _purchasedRank;

		public GTSPurchaseContextBuilding(GCU3BuildingSaveData buildingProfile, BuildingBlueprintRank purchasedRank, GCU3PerformanceShopSaveData ownerProfile) : base(purchasedRank, 1, false, ownerProfile)
		{
			_buildingProfile = buildingProfile;
			_purchasedRank = purchasedRank;
		}

		/// <summary>
		/// Ranks above index 0 always price from done contexts only.
		/// </summary>
		protected override bool OnlyConsiderDoneContextsForPrices => _purchasedRank.RankIndex > 0 || base.OnlyConsiderDoneContextsForPrices;
	}
}
