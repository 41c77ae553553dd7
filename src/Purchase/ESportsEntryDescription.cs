/*
 * Custom description for an e-sports entry that uses every base default, including the segregation
 * test.
 */
using UnityEngine;

using Drasario.Common;
using Drasario.Core.Purchase;

namespace Purchase
{
    public class ESportsEntryDescription : CustomDescription
    {
        public ESportsEntryDescription() : base(CustomPurchaseType.ESportsEntry)
        {
        }
    }
}
