/*
 * Part of the road cross section a deform belongs to.
 */
namespace Drasario.TrackNetwork
{
    public enum DeformPart
    {
        Road,
        RoadSide,
        Side,
        Extra,
        Undefined
    }
}
