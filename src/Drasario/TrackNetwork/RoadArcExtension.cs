/*
 * Lets a road arc return its parent as a Block.
 */
namespace Drasario.TrackNetwork
{
    using RoadGraph;

    public static class RoadArcExtension
    {
        public static Block GetParent(this RoadArc roadArc)
        {
            return roadArc.GetParent<Block>();
        }
    }
}
