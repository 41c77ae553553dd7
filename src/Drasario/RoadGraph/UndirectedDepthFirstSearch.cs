using System.Collections.Generic;


namespace Drasario.RoadGraph
{
    /// <summary>
    /// Depth first search (DFS) visits all nodes connected to each other.
    /// This search is sorted from the most distant node to the new one
    /// </summary>
    public class UndirectedDepthFirstSearch<TNode, TArc>: UndirectedSearch<TNode, TArc>
        where TNode: Node<TNode, TArc>
        where TArc: Arc<TNode, TArc>
    {
        /// <summary>
        /// Each frame stores the arc used to reach its node. The arc is checked when the frame is
        /// popped, so an arc can be pushed from both ends but is visited only once.
        /// </summary>
        private struct SearchFrame
        {
            public TNode Node;
            public TArc Arc;
            public int Depth;
        }

        private Stack<SearchFrame> _searchFrames = new Stack<SearchFrame>();

        public void Visit(TNode rootNode)
        {
            SetStartNode(rootNode);

			// search connections
            do
            {
                Step();
            }
            while (!Finished);
        }

        override public void Clear()
        {
            base.Clear();
            _searchFrames.Clear();
        }

        /// <summary>
        /// True when the search is finished
        /// </summary>
        public bool Finished { get { return _searchFrames.Count == 0; } }

        /// <summary>
        /// Set the start node in this search
        /// </summary>
        public void SetStartNode(TNode rootNode)
        {
            SearchFrame searchFrame;

            searchFrame.Node = rootNode;
            searchFrame.Arc = null;
            searchFrame.Depth = 0;

            _searchFrames.Push(searchFrame);
        }

        /// <summary>
        /// Unstack one search node
        /// </summary>
        public void Step()
        {
			SearchFrame searchFrame = _searchFrames.Pop();
			
			TNode node = searchFrame.Node;
			TArc arc = searchFrame.Arc;

			if (arc != null)
			{
				// If the arc was already walked from the other end, this frame is a duplicate and
				// is dropped.
				if (!IsVisitedArc(arc))
				{
					// reversed here is true when the arc's source node is the node being entered.
					// Breadth-first search sets it from the opposite end of the arc, so the two
					// searches record the flag differently.
					bool reversed = node.Equals(arc.SourceNode);
					AddVisitedArc(arc, reversed);

					// notify event
					VisitParameters._depth = searchFrame.Depth - 1;
					if (!OnVisitArc(arc, reversed)) return; // stop searching
				}
				else
				{
					return;
				}
			}

            // A node can be reached by several arcs before it is popped. Only the first pop marks
            // it and records its parent arc.
            if (!IsVisitedNode(node))
            {
                AddVisitedNode(node, arc);
                
                VisitParameters._depth = searchFrame.Depth;

                // notify event
                if (!OnVisitNode(node)) return; // stop searching

                // to visit the children, the depth is increased
                searchFrame.Depth++;

				// explore children
				var nodeArcs = node.Arcs;
				// Children are pushed in reverse, so Arcs[0] is popped and explored first.
				for (int i = nodeArcs.Count - 1; i >= 0; --i)
				{
					TArc childArc = nodeArcs[i];
					TNode childNode = childArc.TargetNode.Equals(node) ? childArc.SourceNode : childArc.TargetNode;
					// enter in the new node
					searchFrame.Node = childNode;
					searchFrame.Arc = childArc;
					_searchFrames.Push(searchFrame);
				}
            }
        }
    }

    public class UndirectedDepthFirstSearch<TNode> : UndirectedSearch<TNode> where TNode : NodeLink<TNode>
    {
        private struct SearchFrame
        {
            public TNode Node;
            public TNode ParentNode;
            public int Depth;
        }

        private Stack<SearchFrame> _searchFrames = new Stack<SearchFrame>();

        /// <summary>
        /// Self-contained version that does not use SetStartNode or Step. Stopping in the callback
        /// skips only that node's children, and the loop still empties the stack.
        /// </summary>
        public void Visit(TNode rootNode)
        {
            SearchFrame searchFrame;

            searchFrame.Node = rootNode;
            searchFrame.Depth = 0;
            searchFrame.ParentNode = null;
            _searchFrames.Push(searchFrame);

			// search connections
            do
            {
				searchFrame = _searchFrames.Pop();
				TNode node = searchFrame.Node;

                if (!IsVisitedNode(node))
                {
                    AddVisitedNode(node, searchFrame.ParentNode);
                    VisitParameters._depth = searchFrame.Depth;

                    // notify event
                    if (OnVisitNode(node))
                    {
                        // to visit the children, the depth is increased
                        searchFrame.Depth++;
                        // The popped node becomes the parent for every child frame pushed below.
                        // Duplicate frames are filtered out when they are popped.
                        searchFrame.ParentNode = node;

                        // explore children
                        var nodeArcs = node.Links;
                        for (int i = nodeArcs.Count - 1; i >= 0; --i)
                        {
                            TNode childNode = nodeArcs[i];
                            // enter in the new node
                            searchFrame.Node = childNode;
                            _searchFrames.Push(searchFrame);
                        }
                    }
                }
            }
            while (_searchFrames.Count != 0);
        }

        override public void Clear()
        {
            base.Clear();
            _searchFrames.Clear();
        }
    }
}
