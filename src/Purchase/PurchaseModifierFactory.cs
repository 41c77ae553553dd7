/*
 * Creates a new modifier with default settings for the given PurchaseModifierType. Every call
 * returns a fresh instance, and an unlisted type yields null, so callers must check the result.
 */
namespace Purchase
{
    public class PurchaseModifierFactory
    {
        public static IPurchaseModifier Instantiate(PurchaseModifierType type)
        {
            switch (type)
            {
                case PurchaseModifierType.Bezier:
                    return new PurchaseBezierModifier();
                case PurchaseModifierType.Pivot:
                    return new PurchasePivotModifier();
                case PurchaseModifierType.Seasonal:
                    return new PurchaseSeasonalModifier();
                default:
                    return null;
            }
        }
    }
}
