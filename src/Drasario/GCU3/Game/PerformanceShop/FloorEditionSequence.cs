/*
 * Declares an empty shop sequence that adds nothing to its base class.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    [AddComponentMenu("")]
    public class FloorEditionSequence : IPerformanceShopSequence
    {
    }
}
