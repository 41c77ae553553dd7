using UnityEngine;

namespace Drasario.RoadGraph
{
	/// <summary>
	/// Register the distance between the start and all other arcs of the graph.
	/// </summary>
	public class DistanceRecorder<TNode, TArc>
		where TNode : SplineNode<TNode, TArc>
		where TArc : SplineArc<TNode, TArc>
	{
		private Dijkstra<TNode, TArc> _visitor;
		private Graph<TNode, TArc> _graph;
		private SplineLocation _startLocation;
		private TArc _startArc;
		private TNode _startNode;
		private float _startLength;
		private float _initialDistance;
		private float _maxDistance = float.MaxValue;


		public DistanceRecorder(Graph<TNode, TArc> graph)
		{
			_graph = graph;
			_visitor = new Dijkstra<TNode, TArc>(ArcCost);
		}

		public TArc StartArc
		{
			get { return _startArc; }
		}

		public TNode StartNode
		{
			get { return _startNode; }
		}

		public float InitialDistance
		{
			get { return _initialDistance; }
		}

		public Dijkstra<TNode, TArc> Visitor
		{
			get { return _visitor; }
		}

		public float MaxDistance
		{
			get
			{
				return _maxDistance;
			}
			set
			{
				// The checker is unsubscribed before it is added again, so it is never attached
				// twice. float.MaxValue means no limit.
				if (_maxDistance != value)
				{
					_maxDistance = value;
					_visitor.VisitNode -= MaxDistanceChecker;
					if (value != float.MaxValue)
					{
						_visitor.VisitNode += MaxDistanceChecker;
					}
				}
			}
		}

		protected Graph<TNode, TArc> Graph
		{
			get { return _graph; }
		}

		/// <summary>
		/// Start the record from an node. Draw the distance from the node to all other arcs in the graph.
		/// </summary>
		/// <param name="node">The node to start the search. Choose one on this arc</param>
		/// <param name="forcedDirection">Forced direction</param>
		public void Start(TNode node, StartingArcForcedDirection forcedDirection = StartingArcForcedDirection.None)
		{
			if(node.Arcs.Count == 0)
			{
				return;
			}

			TArc arc = node.Arcs[0];

			// The location is placed at parameter 0 or 1, at the end of arcs[0] that touches the
			// node.
			SplineLocation location = SplineLocation.FromArcTime<TNode,TArc>(arc, node == arc.SourceNode ? 0 : 1);
			Start(location, forcedDirection);
		}

		public void Start(SplineLocation startLocation, StartingArcForcedDirection forcedDirection = StartingArcForcedDirection.None)
		{
			_startLocation = startLocation;
			_startArc = _graph.Arcs[_startLocation.ArcIndex];
			_startLength = _startArc.Length;

			// With no forced direction, the search starts from the closer end of the arc. Example:
			// length 10 at BezierLength 7 starts from TargetNode with an initial distance of 3.
			if (forcedDirection == StartingArcForcedDirection.Forced_Regular || 
			    (forcedDirection == StartingArcForcedDirection.None && _startLocation.BezierLength > _startLength * 0.5f))
			{
				_startNode = _startArc.TargetNode;
				_initialDistance = _startLength - _startLocation.BezierLength;
			}
			else
			{
				_startNode = _startArc.SourceNode;
				_initialDistance = _startLocation.BezierLength;
			}

			// Clear is not called here, so a previous search must be cleared by the caller before
			// a new Start.
			_visitor.Visit(_startNode);
		}

		public virtual void Clear()
		{
			_visitor.Clear();
        }

		public bool HasDistance(TNode node)
		{
			return _visitor.HasCost(node);
		}

		/// <summary>
		/// Requesting the distance for a node visited
		/// </summary>
		/// <param name="node">a visited node</param>
		/// <returns>geodesic distance to start</returns>
		public float GetDistance(TNode node)
		{
			float d = _visitor.GetCost(node);
			// The offset is added only for the start node; other nodes' costs already include it
			// through ArcDistanceCost.
			if(node == _startNode)
			{
				d += _initialDistance;
			}
			return d;
		}

		/// <summary>
		/// Requesting the distance for a location on a visited arc.
		/// </summary>
		/// <param name="location">a location somwhere on the graph</param>
		/// <returns>the distance from the start node to the location</returns>
		public float GetDistance(SplineLocation location)
		{
			TArc arc = _graph.Arcs[location.ArcIndex];
			bool reversed = _visitor.IsReversedArc(arc);

			return GetDistance(arc, reversed, location);
		}

		public float GetDistance(TArc arc, bool reversed, SplineLocation location)
		{
			TNode node = reversed ? arc.TargetNode : arc.SourceNode;
			float dist;

			if (arc == StartArc)
			{
				// On the start arc the distance is measured directly along the arc, with no graph
				// search.
				dist = Mathf.Abs(location.BezierLength - _startLocation.BezierLength);
			}
			else
			{
				dist = GetDistance(node);
				if (reversed)
				{
					// A reversed arc is entered at its target, so the distance covered is the
					// length from the target back to the location.
					dist += arc.Length - location.BezierLength;
				}
				else
				{
					dist += location.BezierLength;
				}
			}

			return dist;
		}

		private void MaxDistanceChecker(TNode node, VisitParameters parameters)
		{
			// Calls Stop(false) for any node at or beyond the limit. Dijkstra reads it after
			// AddData, so the node's own cost is available.
			if (GetDistance(node) >= _maxDistance)
			{
				parameters.Stop(false);
			}
		}

		/// <summary>
		/// Distance cost function for Dijkstra
		/// </summary>
		/// <param name="arc"></param>
		/// <returns></returns>
		private float ArcDistanceCost(TArc arc)
		{
			// Arcs leaving the start node carry the offset between the start location and that
			// node, which is why GetDistance only adds _initialDistance for the start node itself.
			float length = arc.Length;
			if(arc == _startArc)
			{
                if(arc.SourceNode == _startNode)
				{
					length -= _startLocation.BezierLength;
				}
				else
				{
					length = _startLocation.BezierLength;
				}
			}
			else if(arc.SourceNode == _startNode || arc.TargetNode == _startNode)
			{
                if(_startArc.SourceNode == _startNode)
				{
					length += _startLocation.BezierLength;
				}
				else
				{
					// This is the same as adding _startLength minus BezierLength.
					length = length + _startLength - _startLocation.BezierLength;
				}
			}
			return length;
		}

		/// <summary>
		/// A overridable function for adding some 'overhead cost' for each arc.
		/// </summary>
		/// <param name="arc">a graph arc</param>
		/// <returns>the overhead</returns>
		protected virtual float ArcOverheadCost(TArc arc)
		{
			return 0.0f;
		}

		private float ArcCost(TArc arc)
		{
			return ArcDistanceCost(arc) + ArcOverheadCost(arc);
		}
	}
}
