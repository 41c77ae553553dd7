/*
 * Describes the Gift kind of custom purchase. It is flagged unique and matches every segregation
 * flag. Equals needs the base comparison to pass and then the exact same runtime type.
 */
using Drasario.Core.Purchase;
using System;

namespace Purchase
{
    public class GiftDescription : CustomDescription
    {
        public static bool IsUnique => true;

        public GiftDescription() : base(CustomPurchaseType.Gift)
        {
        }

        public override bool MatchSegregation(Drasario.Common.BitArray flag)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            if (!base.Equals(obj))
                return false;
            // This runs after the base check, so a subclass instance is rejected even when the
            // base comparison succeeds.
            if (obj == null || GetType() != obj.GetType())
                return false;
            return obj is GiftDescription;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
