/*
 * Non-unique custom description registered as CustomPurchaseType.Tier that matches every
 * segregation flag it is given.
 */
using Drasario.Core.Purchase;

namespace Purchase
{
    public class TierDescription : CustomDescription
    {
        public static bool IsUnique => false;

        public TierDescription() : base(CustomPurchaseType.Tier)
        {
        }

        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }
    }
}
