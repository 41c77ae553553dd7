/*
 * A price modifier contract. It reports its modifier type and its input type, and it maps base
 * values plus a float t to an adjusted price, reward, needed level and build delay.
 */
using System.Collections.Generic;

namespace Purchase
{
    public interface IPurchaseModifier
    {
        PurchaseModifierType Type { get; }
        ModifierInputType InputType { get; }
        PriceField ModifyPrice(List<PriceField> baseValues, float t);
        float ModifyReward(float baseValue, float t);
        float ModifyNeededLevel(float baseValue, float t);
        float ModifyBuildDelay(float baseValue, float t);
    }
}
