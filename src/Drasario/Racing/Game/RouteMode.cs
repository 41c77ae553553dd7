/*
 * Route modes with explicit values 0 to 3; Normal is the default.
 */
namespace Drasario.Racing.Game
{
    public enum RouteMode
    {
        Normal = 0,
        RoundTrip = 1,
        RoundaboutLoop = 2,
        Infinite = 3,
    }
}
