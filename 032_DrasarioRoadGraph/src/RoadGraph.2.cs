namespace Drasario.RoadGraph
{
    /// <summary>
    /// Concrete road graph for the road node and arc types.
    /// </summary>
    public class RoadGraph : RoadGraph<RoadNode, RoadArc> {

    }
}
