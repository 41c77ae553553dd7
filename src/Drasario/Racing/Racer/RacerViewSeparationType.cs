/*
 * Split-screen separation direction, horizontal or vertical; Horizontal is the default.
 */
namespace Drasario.Racing.Racer
{
    public enum RacerViewSeparationType
    {
        Horizontal,
        Vertical
    }
}
