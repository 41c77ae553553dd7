/*
 * Non-unique custom description for the RecreativeActivity type that matches every segregation
 * flag it is given.
 */
using Drasario.Core.Purchase;

namespace Purchase
{
    public class RecreativeActivityDescription : CustomDescription
    {
        public static bool IsUnique => false;

        public RecreativeActivityDescription() : base(CustomPurchaseType.RecreativeActivity)
        {
        }

        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }
    }
}
