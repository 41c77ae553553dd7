/*
 * Lists how a purchase is consumed; Consumable is zero, the default.
 */
namespace Drasario.Core.Purchase
{
    public enum ConsumableState
    {
        Consumable,
        PaidOnce,
        BoughtOnce,
        Subscription,
        NotConsumable,
        Unblockable,
        WithCash
    }
}
