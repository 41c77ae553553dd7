namespace Store.Internal
{
    /// <summary>
    /// A product as the purchasing API reports it for a store description; the local API hands out
    /// an empty one.
    /// </summary>
    public interface IProduct
    {
    }
}
