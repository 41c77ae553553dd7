namespace Purchase
{
    /// <summary>
    /// An action that an item's purchase carries out (e.g. <see cref="PurchaseActionUnlockZone"/>);
    /// items list them and compare them when descriptions are merged.
    /// </summary>
    public interface IPurchaseAction
    {
    }
}
