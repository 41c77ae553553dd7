namespace Drasario.GCU3
{
    /// <summary>
    /// Marks a menu context during which the mouse cursor is hidden.
    /// </summary>
    public interface ICursorDisableContext
    {
    }
}
