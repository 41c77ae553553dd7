/*
 * Non-unique custom description for CustomPurchaseType.Time. Its TimeUnitType flags, Default and
 * Repair, combine to 3 when both are set.
 */
using Drasario.Core.Purchase;
using System;

namespace Purchase
{
    public class TimeUnitDescription : CustomDescription
    {
        public static bool IsUnique => false;

        public TimeUnitDescription() : base(CustomPurchaseType.Time)
        {
        }

        [Flags]
        public enum TimeUnitType
        {
            Default = 1 << 0,
            Repair = 1 << 1,
        }
    }
}
