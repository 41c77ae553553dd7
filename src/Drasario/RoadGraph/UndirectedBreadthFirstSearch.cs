using Drasario.Common;
using System;
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Breadth first search (BFS) visits all nodes connected to each other.
    /// In the case of a graph like a grid, BFS will wave like a wave in the grid. 
    /// </summary>
    public class UndirectedBreadthFirstSearch<TNode, TArc>: UndirectedSearch<TNode, TArc>
        where TNode: Node<TNode, TArc>
        where TArc: Arc<TNode, TArc>
    {
        /// <summary>
        /// Each queued node carries its own depth, so VisitParameters.Depth gives the BFS level
        /// when the node is dequeued.
        /// </summary>
        private struct SearchFrame
        {
            public TNode Node;
            public int Depth;
        }

        private Queue<SearchFrame> _queue;

        public UndirectedBreadthFirstSearch()
        {
            _queue = new Queue<SearchFrame>();
        }

        /// <summary>
        /// Visit from the node start
        /// </summary>
        /// <param name="startNode"></param>
        public void Visit(TNode startNode)
        {
            // SetStartNode marks the start node as visited, so it is never enqueued again. The
            // loop stops when the queue is empty or when a callback stops the current branch.
            SetStartNode(startNode);

			// search 
            do
            {
                Step();
            }
            while (!Finished);
        }

        /// <summary>
        /// Clearing both the visited maps and the queue lets the same instance run a new search.
        /// </summary>
        override public void Clear()
        {
            base.Clear();
            _queue.Clear();
        }

        /// <summary>
        /// True when the search is finished
        /// </summary>
        public bool Finished { get { return _queue.Count == 0; } }

        /// <summary>
        /// Set the start node in this search
        /// </summary>
        public void SetStartNode(TNode startNode)
        {
            SearchFrame frame;
			
            frame.Node = startNode;
            frame.Depth = 0;
			
            _queue.Enqueue(frame);
            AddVisitedNode(startNode, null);
        }

        /// <summary>
        /// Compute one search node
        /// </summary>
        public void Step()
        {
            // get the last explored leaf
            SearchFrame searchFrame = _queue.Dequeue();
            TNode parentNode = searchFrame.Node;
            VisitParameters._depth = searchFrame.Depth;


            // notify node event
            if (!OnVisitNode(parentNode)) return; // stop searching

            // to visit the children, the depth is increased
            searchFrame.Depth++;

            // search children
            var parentNodeArcs = parentNode.Arcs;
            for (int i = 0; i < parentNodeArcs.Count; ++i)
            {
                TArc arc = parentNodeArcs[i];
                if (!IsVisitedArc(arc))
                {
                    // If parentNode is the arc's target, the arc is walked target to source, and
                    // that flag is recorded for path rebuilding.
                    bool reversed = arc.TargetNode.Equals(parentNode);
                    AddVisitedArc(arc, reversed);
                    // notify arc event
                    if (OnVisitArc(arc, reversed))
                    {
                        // enter in the node which is not yet visited
                        TNode childNode = reversed ? arc.SourceNode : arc.TargetNode;
                        // A node is marked visited as soon as it is enqueued, not when it is
                        // dequeued, so it enters the queue at most once. Its parent arc is the
                        // first arc that reached it.
                        if (!IsVisitedNode(childNode))
                        {
                            AddVisitedNode(childNode, arc);
                            // enqueue the frame for the exploration of this node
                            searchFrame.Node = childNode;
                            _queue.Enqueue(searchFrame);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Link-based version with no arc objects. The parent of each visited node is stored directly.
    /// </summary>
    public  class UndirectedBreadthFirstSearch<TNode> : UndirectedSearch<TNode> where TNode : NodeLink<TNode>
    {
        private struct SearchFrame
        {
            public TNode Node;
            public int Depth;
        }

        private Queue<SearchFrame> _queue;

        public UndirectedBreadthFirstSearch()
        {
            _queue = new Queue<SearchFrame>();
        }

        /// <summary>
        /// Visit from the node start
        /// </summary>
        /// <param name="startNode"></param>
        public void Visit(TNode startNode)
        {
            SetStartNode(startNode);

			// search 
            do
            {
                Step();
            }
            while (!Finished);
        }

        override public void Clear()
        {
            base.Clear();
            _queue.Clear();
        }

        /// <summary>
        /// True when the search is finished
        /// </summary>
        public bool Finished { get { return _queue.Count == 0; } }

        /// <summary>
        /// Set the start node in this search
        /// </summary>
        public void SetStartNode(TNode startNode)
        {
            SearchFrame frame;
			
            frame.Node = startNode;
            frame.Depth = 0;
			
            _queue.Enqueue(frame);
            AddVisitedNode(startNode, null);
        }

        /// <summary>
        /// Compute one search node
        /// </summary>
        void Step()
        {
            // get the last explored leaf
            SearchFrame searchFrame = _queue.Dequeue();
            TNode parentNode = searchFrame.Node;
            VisitParameters._depth = searchFrame.Depth;


            // notify node event
            if (!OnVisitNode(parentNode)) return; // stop searching

            // to visit the children, the depth is increased
            searchFrame.Depth++;

            // search children
            var parentNodeArcs = parentNode.Links;
            // Links are scanned from last to first, so later links are enqueued first.
            for (int i = parentNodeArcs.Count - 1; i >= 0; --i)
            {
                TNode childNode = parentNodeArcs[i];
                if (!IsVisitedNode(childNode))
                {
                    // enter in the node which is not yet visited
                    searchFrame.Node = childNode;
                    AddVisitedNode(childNode, parentNode);
                    // enqueue the frame for the exploration of this node
                    _queue.Enqueue(searchFrame);
                }

            }
        }
    }
}
