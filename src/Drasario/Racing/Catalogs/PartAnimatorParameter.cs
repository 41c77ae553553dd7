/*
 * Each animator parameter is a distinct bit from 1 to 16, so members can be combined with bitwise
 * OR.
 */
namespace Drasario.Racing.Catalogs
{
    public enum PartAnimatorParameter
    {
        RaceMode = 1 << 0,
        BrakePedal = 1 << 1,
        Speed = 1 << 2,
        Direction = 1 << 3,
        Headlights = 1 << 4
    }
}
