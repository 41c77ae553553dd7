/*
 * Unique custom description registered as CustomPurchaseType.Tutorial that matches every
 * segregation flag. Equality needs the base comparison to pass and then the exact same runtime
 * type.
 */
using Drasario.Core.Purchase;
using System;

namespace Purchase
{
    public class TutorialDescription : CustomDescription
    {
        public static bool IsUnique => true;

        public TutorialDescription() : base(CustomPurchaseType.Tutorial)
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
            // This runs after the base check, so a subclass of TutorialDescription never equals
            // one.
            if (obj == null || GetType() != obj.GetType())
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
