/*
 * Cursor selection bits; each is a distinct power of two, so values combine with OR.
 */
namespace Drasario.GCU3.UI.PerformanceShop
{
    public enum CursorSelectionFlags
    {
        None = 0,
        Building = 1 << 0,
        Vehicle = 1 << 1,
        CanBeDisassembled = 1 << 2,
        CanBeMoved = 1 << 3
    }
}
