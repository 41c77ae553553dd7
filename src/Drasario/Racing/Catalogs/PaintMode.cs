/*
 * Paint finishes; Bright is zero and the default.
 */
namespace Drasario.Racing.Catalogs
{
    public enum PaintMode
    {
        Bright = 0,
        Matte = 1,
        Carbon = 2
    }
}
