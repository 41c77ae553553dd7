/*
 * Custom description registered as CustomPurchaseType.Rewind, flagged unique, that matches every
 * segregation flag it is given.
 */
using Drasario.Core.Purchase;

namespace Purchase
{
    public class RewindUnitDescription : CustomDescription
    {
        public static bool IsUnique => true;

        public RewindUnitDescription() : base(CustomPurchaseType.Rewind)
        {
        }

        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }
    }
}
