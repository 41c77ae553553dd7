namespace Drasario.CoreUI
{
    /// <summary>
    /// How a waiter menu is asked to show itself; each waiter menu accepts its own kind
    /// (see <see cref="SimpleWaiterDisplayMode"/>).
    /// </summary>
    public interface IWaiterDisplayMode
    {
    }
}
