/*
 * Custom description for rerolling a daily event: unique, hidden from the cash shop, rewarded
 * instantly, and matching every segregation flag set.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Core.Purchase;

namespace Purchase
{
	public class DailyEventRerollDescription : CustomDescription
    {
		public static new bool IsUnique { get { return true; } }

		public DailyEventRerollDescription() : base(CustomPurchaseType.DailyEventReroll)
        {
			_showInCashShop = false;
			_instantRewards = true;
			// Replaces the Custom purchase type that the base constructor set.
			_type = PurchaseType.DailyEventReroll;
		}

        // Method
        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }
    }
}
