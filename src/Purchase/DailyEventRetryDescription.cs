/*
 * Custom description for retrying a daily event: unique, hidden from the cash shop, rewarded
 * instantly, and matching any segregation flags.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Core.Purchase;

namespace Purchase
{
	public class DailyEventRetryDescription : CustomDescription
    {
		public static new bool IsUnique { get { return true; } }

		public DailyEventRetryDescription() : base(CustomPurchaseType.DailyEventRetry)
        {
			_showInCashShop = false;
			_instantRewards = true;
			// Overrides the Custom type that the base constructor assigned.
			_type = PurchaseType.DailyEventRetry;
		}

        // Method
        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }
    }
}
