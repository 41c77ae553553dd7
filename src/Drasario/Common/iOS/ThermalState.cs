/*
 * Device thermal states with display names from Description attributes; Unknown is zero, and
 * Nominal through Critical are numbered one to four in declaration order.
 */
using System.ComponentModel;

namespace Drasario.Common.iOS
{
    // definitions according to:
    // https://developer.apple.com/documentation/foundation/nsprocessinfothermalstate?language=objc

    public enum ThermalState
    {
        [Description("Unknown")]
        Unknown = 0,

        [Description("Nominal")]
        Nominal = 1,

        [Description("Fair")]
        Fair = 2,

        [Description("Serious")]
        Serious = 3,

        [Description("Critical")]
        Critical = 4,
    }
}
