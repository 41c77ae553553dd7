namespace Drasario.RoadGraph
{
    /// <summary>
    /// Parameters of node and arc collector 
    /// </summary>
    public class VisitParameters
    {
        /// <summary>
        /// These fields are reset by the search before every callback and read afterwards.
        /// Callbacks should call Stop instead of setting the fields.
        /// </summary>
        public bool _stop = false;
        public bool _removeFromVisitedOnStop = false;
        /// <summary>
        /// Set by the search before each callback. For an arc in depth-first search, it is the
        /// depth of the node the arc leaves.
        /// </summary>
        public int _depth = 0;

        /// <summary>
        /// Stop the search
        /// </summary>
        /// <param name="removeFromVisited">If true, removes the current node/arc from the visited list</param>
        public void Stop(bool removeFromVisited = false)
        {
            _stop = true;
            _removeFromVisitedOnStop = removeFromVisited;
        }

        /// <summary>
        /// Graph depth at the node time.
        /// </summary>
        public int Depth { get { return _depth; } }

        /// <summary>
        /// True if the current node/arc will be removed from the visited list on Stop command
        /// </summary>
        public bool RemoveFromVisitedOnStop { get { return _removeFromVisitedOnStop; } }
    }
}
