namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Marks a menu context that is shown over the previous menu, which stays visible under it.
    /// </summary>
    public interface IKeepPreviousMenuVisible
    {
    }
}
