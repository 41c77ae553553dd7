/*
 * Side of the road a deform applies to: left, right, both or undefined.
 */
namespace Drasario.TrackNetwork
{
    public enum DeformLocation
    {
        Left,
        Right,
        LeftRight,
        Undefined
    }
}
