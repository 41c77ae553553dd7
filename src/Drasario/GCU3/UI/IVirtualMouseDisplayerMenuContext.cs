/*
 * Reports whether the virtual mouse is displayed for a menu context.
 */
namespace Drasario.GCU3.UI
{
    public interface IVirtualMouseDisplayerMenuContext
    {
        bool IsMouseDisplayed { get; }
    }
}
