namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Marks a menu context during which the outline of hovered objects is not drawn.
    /// </summary>
    public interface IOutlinePreventerMenuContext
    {
    }
}
