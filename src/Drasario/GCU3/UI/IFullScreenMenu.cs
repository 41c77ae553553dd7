namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Marks a menu that covers the whole screen: while one is focused the cameras behind it
    /// can be turned off.
    /// </summary>
    public interface IFullScreenMenu
    {
    }
}
