/*
 * Turn recorder that reports how many connections the arc's block has, or 0 for a null arc.
 */
namespace Drasario.TrackNetwork
{
    using RoadGraph;

    public class BlockTurnsRecorder : TurnsRecorder<RoadNode, RoadArc>
    {
        public override int GetConnectionCount(RoadArc arc)
        {
            if (arc != null)
            {
                return arc.GetParent().Connections.Count;
            }

            return 0;
        }
    }
}
