/*
 * Return checkpoint choices, numbered 0 to 3 from First; First is the default.
 */
namespace Drasario.Racing.Markers
{
    public enum ReturnCheckpoint
    {
        First = 0,
        Second,
        Unique,
        None,
    }
}
