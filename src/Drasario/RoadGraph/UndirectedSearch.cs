using System.Collections.Generic;
using Drasario.Common;


namespace Drasario.RoadGraph
{

	#region search

	/// <summary>
    /// A graph search is an algorithrm to run on a graph that explores the nodes.
    /// Breadth first, depth first...
    /// </summary>
	public abstract class IUndirectedSearch<TNode, TArc>
		where TNode: Node<TNode, TArc>
		where TArc: Arc<TNode, TArc>
	{
		#region actions

		/// <summary>
		/// Callback raised when a node is visited during the search
		/// </summary>
		public delegate void NodeAction(TNode node, VisitParameters parameters);
		public NodeAction VisitNode;

		/// <summary>
		/// Callback raised when an arc is visited during the search
		/// </summary>
		public delegate void ArcAction(TArc arc, bool reversed, VisitParameters parameters);
		public ArcAction VisitArc;

		#endregion

		#region private values

		Dictionary<TArc, bool> _visitedArcs = new Dictionary<TArc, bool>();
		VisitParameters _visitParameters;

		#endregion

		#region constructor

		public IUndirectedSearch()
		{
            _visitedArcs = new Dictionary<TArc, bool>();
			_visitParameters = new VisitParameters();
		}

		#endregion

		#region protected properties

		protected VisitParameters VisitParameters { get { return _visitParameters; } }

		#endregion

		#region virtual methods

		protected abstract void RemoveVisitedNode(TNode node);
		
		public abstract bool IsVisitedNode(TNode node);

		public abstract TArc GetParentArc(TNode node);

		virtual public void Clear() 
		{
			_visitedArcs.Clear();
		}

		#endregion

		#region visitedness

		/// <summary>
		/// Test if the given arc has been explored 
		/// </summary>
		public bool IsVisitedArc(TArc arc)
		{
			return _visitedArcs.ContainsKey(arc);
		}

		/// <summary>
		/// Return true if the given arc was parsed in reverse (i.e. from the target to the source
		/// </summary>
		/// <param name="arc"></param>
		/// <returns></returns>
		public bool IsReversedArc(TArc arc)
		{
			// Throws if the arc was never visited. Check IsVisitedArc first.
			return _visitedArcs[arc];
		}

		/// <summary>
		/// Get the parent node of the given node (return null if the node is the first)
		/// </summary>
		public TNode GetParentNode(TNode node)
		{
			TArc arc = GetParentArc(node);
			if (arc != null)
			{
				if (arc.SourceNode != node) return arc.SourceNode;
				else return arc.TargetNode;
			}
			else return null;
		}

		#endregion

		#region path

		/// <summary>
		/// Get the current path from the arc.
		/// 1) The search must be done from the source node to the target node.
		/// 2) Visiting the arc and the nodes.
		/// 3) Compute the path from the node.
		/// 4) Use the arc 
		/// </summary>
		public void CompletePath(ref Path<TNode, TArc> path, TArc arc)
		{
			// Adds the arc first, then walks back from the node it was entered from. The arc must
			// already have been visited, otherwise the dictionary lookup throws.
			bool reversedArc = _visitedArcs[arc];
			TNode startNode = reversedArc ? arc.TargetNode : arc.SourceNode;
			
            path.AddArcAtBegin(arc, reversedArc);
			this.CompletePath(ref path, startNode);
		}

		/// <summary>
		/// Complete the path from parents
		/// </summary>
		public void CompletePath(ref Path<TNode, TArc> path, TNode node)
		{
			// Follows parent arcs back to the root and prepends each one, so the finished path
			// runs from the root to the given node. The root has a null parent arc, which ends the
			// loop.
			while (node != null)
			{
				TArc parentArc = GetParentArc(node);
				if (parentArc == null) break;

				// If the node is the parent arc's source, the arc was walked target to source and
				// is added as reversed.
				if (parentArc.SourceNode == node)
				{
					node = parentArc.TargetNode;
					path.AddArcAtBegin(parentArc, true);
				}
				else
				{
					node = parentArc.SourceNode;
					path.AddArcAtBegin(parentArc, false);
				}
			}
		}
		
		#endregion

		#region event parameters

		protected void AddVisitedArc(TArc arc, bool reversed)
		{
			_visitedArcs.Add(arc, reversed);
		}

		protected void RemoveVisitedArc(TArc arc)
		{
			_visitedArcs.Remove(arc);
		}
		
		// notifications

		protected bool OnVisitNode(TNode node)
		{
			// The stop flags are reset before each callback, so a stop from an earlier visit never
			// carries over. With no callback attached, the search never stops early.
			if (VisitNode != null)
			{
				_visitParameters._stop = false;
				_visitParameters._removeFromVisitedOnStop = false;

				VisitNode(node, this.VisitParameters);

				if (_visitParameters._stop)
				{
					// With removeFromVisited set, the node is forgotten, so a later frame can
					// visit it again.
					if (_visitParameters._removeFromVisitedOnStop) RemoveVisitedNode(node);
					return false;
				}
			}
			return true;
		}

		protected bool OnVisitArc(TArc arc, bool reversed)
		{
			if (VisitArc != null)
			{
				_visitParameters._stop = false;
				_visitParameters._removeFromVisitedOnStop = false;

				VisitArc(arc, reversed, this.VisitParameters);

				if (_visitParameters._stop)
				{
					if (_visitParameters._removeFromVisitedOnStop) RemoveVisitedArc(arc);
					return false;
				}
			}

			return true;
		}

		#endregion
	}

	/// <summary>
	/// This class defines and executes an unbeded search on a graph.
	/// 
	/// Here are common grah search algorithms: Breadth first search and Depth first searc.
	/// </summary>
	public abstract class UndirectedSearch<TNode, TArc>: IUndirectedSearch<TNode, TArc> 
		where TNode: Node<TNode, TArc>
		where TArc: Arc<TNode, TArc>
	{
		/// <summary>
		/// The value is the arc used to reach the node, or null for the start node. Add throws if
		/// the node is already present.
		/// </summary>
		Dictionary<TNode, TArc> _visitedNodes = new Dictionary<TNode, TArc>();

		#region life cycle

		public UndirectedSearch()
		{
            _visitedNodes = new Dictionary<TNode, TArc>();
		}

		#endregion

		#region search notifications

		override public void Clear()
		{
			base.Clear();
			_visitedNodes.Clear();
		}

		/// <summary>
		/// Get the parent arc of the given node (return null if the node is the first)
		/// </summary>
		public override TArc GetParentArc(TNode node)
		{
			TArc arc;
			if (_visitedNodes.TryGetValue(node, out arc))
			{
				return arc;
			}
			else return null;
		}
		
		#endregion

		#region visitedness
		
		/// <summary>
		/// Test if the given node has been explored
		/// </summary>
		public override bool IsVisitedNode(TNode node)
		{
			return _visitedNodes.ContainsKey(node);
		}

		protected void AddVisitedNode(TNode node, TArc parentArc)
		{
			_visitedNodes.Add(node, parentArc);
		}

		protected override void RemoveVisitedNode(TNode node)
		{
			_visitedNodes.Remove(node);
		}
		#endregion
	}


    public class UndirectedSearch<TNode> where TNode : NodeLink<TNode>
    {
        #region actions

        /// <summary>
        /// Callback raised when a node is visited during the search
        /// </summary>
        public delegate void NodeAction(TNode node, VisitParameters parameters);

        public NodeAction VisitNode;

        #endregion

        #region private values

        VisitParameters _visitParameters;
        Dictionary<TNode, TNode> _visitedNodes;

        #endregion

        #region constructor

        public UndirectedSearch()
        {
            _visitedNodes = new Dictionary<TNode, TNode>();
            _visitParameters = new VisitParameters();
        }

        #endregion

        #region protected properties

        protected VisitParameters VisitParameters { get { return _visitParameters; } }

        #endregion

        #region event dispatchers

        protected bool OnVisitNode(TNode node)
        {
            if (VisitNode != null)
            {
                _visitParameters._stop = false;
                _visitParameters._removeFromVisitedOnStop = false;

                VisitNode(node, this.VisitParameters);

                if (_visitParameters._stop)
                {
                    if (_visitParameters._removeFromVisitedOnStop) RemoveVisitedNode(node);
                    return false;
                }
            }
            return true;
        }

        #endregion

        /// <summary>
        /// Test if the given node has been explored
        /// </summary>
        public bool IsVisitedNode(TNode node)
        {
            return _visitedNodes.ContainsKey(node);
        }

        /// <summary>
        /// Get the parent node of the given node (return null if the node is the first)
        /// </summary>
        public TNode GetParentNode(TNode node)
        {
            // The method's parameter is overwritten with the stored parent. The start node maps to
            // null, so it returns null the same way an unvisited node does.
            if (_visitedNodes.TryGetValue(node, out node))
            {
                return node;
            }
            else return default(TNode);
        }

        public virtual void Clear()
        {
            _visitedNodes.Clear();
        }

        protected void AddVisitedNode(TNode node, TNode parentNode)
        {
            _visitedNodes.Add(node, parentNode);
        }

        protected void RemoveVisitedNode(TNode node)
        {
            _visitedNodes.Remove(node);
        }
    }

	#endregion
}
