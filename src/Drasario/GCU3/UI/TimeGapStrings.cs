/*
 * Preallocated time counter strings that the time-gap module formats into: one built with "-" for
 * better gaps, one built with "+" for worse gaps, and a neutral one.
 */
using Drasario.Core.UI;
namespace Drasario.GCU3.UI
{
    public class TimeGapStrings
    {
        public string TimeStringBetter = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU("-", false);

        public string TimeStringWorse = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU("+", false);

        public string TimeStringNeutral = NoAllocStringHelper.AllocateNewTimeCounterMMSSUUU("", true);
    }
}
