/*
 * Sub-part slot statuses; System is zero and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum SubPartSlotStatus
    {
        System = 0,
        FullDescription = 1
    }
}
