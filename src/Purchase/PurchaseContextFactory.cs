/*
 * Static helpers that build purchase contexts for building ranks and themes.
 */
using Drasario.Core.Events;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.PerformanceShop;
using Drasario.GCU3.Game.Save;
using GTSProfile;
using Store;
using UnityEngine;

namespace Purchase
{
	public static class PurchaseContextFactory
	{
		public static GTSPurchaseContext GenerateContextBuilding(BuildingBlueprintRank rank, int purchaseCount, GCU3BuildingSaveData profile, GCU3PerformanceShopSaveData ownerProfile)
		{
			// The building context fixes its own count at 1, so purchaseCount is passed on as a
			// modifier input instead.
			return new GTSPurchaseContextBuilding(profile, rank, ownerProfile)
						.AddModifierInput(ModifierInputType.PurchaseCount, purchaseCount);
		}
		public static GTSPurchaseContext GenerateContextTheme(ThemeDescription theme, IPerformanceShopOwnerProfile ownerProfile)
		{
			// Themes get a plain base context with count 1 and instant purchase.
			return new GTSPurchaseContext(theme, 1, true, ownerProfile);
		}

	}
}
