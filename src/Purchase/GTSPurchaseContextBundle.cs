/*
 * Purchase context for a bundle that uses a count of 1 and keeps the child contexts it was given.
 * Its static GenerateContext returns only the bundle's item id, so bundles with the same id but
 * different children share a key.
 */
using System.Collections.Generic;
using Drasario.Core.Purchase;

namespace Purchase
{
	public class GTSPurchaseContextBundle : GTSPurchaseContext
	{
		List<GTSPurchaseContext> _childrenContexts;
		public List<GTSPurchaseContext> ChildrenContexts => _childrenContexts;

		public GTSPurchaseContextBundle(IPurchasable bundle, List<GTSPurchaseContext> childrenContexts, bool instantPurchase, IPerformanceShopOwnerProfile ownerProfile) : base(bundle, 1, instantPurchase, ownerProfile)
		{
			_childrenContexts = childrenContexts;
		}


		public static string GenerateContext(IPurchasable bundle, List<GTSPurchaseContext> childrenContexts)
		{
			return bundle.GetItemId();
		}

	}
}
