using System;
using System.Collections.Generic;

namespace Drasario.RoadGraph
{
	/// <summary>
	/// Undirected Dijkstra. Each node gets one NodeData slot the first time it is reached, and the
	/// queue holds slot indexes ordered by Cost.
	/// </summary>
	public class Dijkstra<TNode, TArc> : IUndirectedSearch<TNode, TArc>
		where TNode : Node<TNode, TArc>
		where TArc : Arc<TNode, TArc>
	{
		private struct NodeData
		{
			public TNode Node;
			public float Cost;
			public TArc ParentArc;
			// Set when the visitor stopped the node on first reach, so it was never queued.
			public bool Stopped;
		}

		// Association between node and it data
		private Dictionary<TNode, int> _nodeToDataIndex = new Dictionary<TNode, int>();

		// index of node to explore
		private IndexedPriorityQueue _queue;

		// Data table, indexed by _nodeToDataIndex
		private List<NodeData> _datas;

		// How to compute arc cost
		private Func<TArc, float> _costFunction;

		public Dijkstra(Func<TArc, float> costFunction, int initialBufferSize = 64)
		{
			// The queue compares slot indexes through Compare, so a _datas entry must be rewritten
			// before the queue is updated for it.
			_queue = new IndexedPriorityQueue(initialBufferSize, Compare);
            _datas = new List<NodeData>(initialBufferSize);
			_costFunction = costFunction;
		}

		/// <summary>
		/// Lauch the search from 'startNode'.
		/// </summary>
		/// <param name="startNode">Node to start the search.</param>
		public void Visit(TNode startNode)
		{
			SetStartNode(startNode);
			// Visit runs until the queue empties; with a MaxDistance checker this stops at the
			// distance limit instead of covering the whole graph.
			while (!Finished)
				Step();
		}

		public override void Clear()
		{
			base.Clear();
			_nodeToDataIndex.Clear();
			_queue.Clear();
			_datas.Clear();
		}

		#region Step-by-step implementation

		/// <summary>
		/// Is the Dijkstra finished?
		/// </summary>
		public bool Finished
		{
			get { return _queue.Count == 0; }
		}

		/// <summary>
		/// Setup the search to start form 'startNode'. You can use Step()
		/// after that.
		/// </summary>
		/// <param name="startNode">The node where start the search.</param>
		public void SetStartNode(TNode startNode)
		{
			// The start node costs 0 and has no parent arc (default value).
			AddData(startNode, 0, default(TArc));
			_queue.Add(_datas.Count - 1);
			OnVisitNode(startNode);
		}

        /// <summary>
        /// Does the node have been visited or not. Node must be exploring!
        /// </summary>
        /// <param name="node"></param>
        /// <returns></returns>
        public bool HasCost(TNode node)
        {
            int dataId;
            return _nodeToDataIndex.TryGetValue(node, out dataId);
        }

		/// <summary>
		/// Throws KeyNotFoundException for a node that was never reached; check HasCost first.
		/// </summary>
		public float GetCost(TNode node)
		{
            return _datas[_nodeToDataIndex[node]].Cost;
		}

		public override TArc GetParentArc(TNode node)
		{
			TArc result = default(TArc);
			int dataId;
			if (_nodeToDataIndex.TryGetValue(node, out dataId))
			{
				NodeData data = _datas[dataId];
				result = data.ParentArc;
			}
			return result;
		}

		/// <summary>
		/// Advance of one node the search.
		/// </summary>
		public void Step()
        {
			// retrieve node to explore with the minimal distance
            int id = _queue.ExtractMin();

			// get the node distance of origin
            NodeData data = _datas[id];
			float cost = data.Cost;

			// parse all node arcs
			TNode node = data.Node;
            ArcCollection<TArc> arcs = node.Arcs;
            for (int i = 0; i < arcs.Count; i++)
            {
                TArc arc = arcs[i];
				// Arcs are undirected. Reaching an arc from its target node means it is walked
				// target to source.
				bool reversed = arc.TargetNode.Equals(node);

				// Due to cycles, some arcs can be visited more than once
				if (!IsVisitedArc(arc))
				{
					AddVisitedArc(arc, reversed);
					if (OnVisitArc(arc, reversed))
					{
						// compute node distance
						float tmpCost = cost + _costFunction(arc);
						TNode neighbor = reversed ? arc.SourceNode : arc.TargetNode;

						int neighborId;
						if (_nodeToDataIndex.TryGetValue(neighbor, out neighborId))
						{
							var neighborData = _datas[neighborId];
							var neighborCost = neighborData.Cost;

							// update node distance if distance is shorter, and allowed by the user
							if (tmpCost < neighborCost)
							{
                                var updatedData = neighborData;
                                updatedData.Cost = tmpCost;
                                updatedData.ParentArc = arc;
                                updatedData.Stopped = false;
								
								_datas[neighborId] = updatedData;
								if (!OnVisitNode(neighbor))
									_datas[neighborId] = neighborData;
								else if (neighborData.Stopped)
									_queue.Add(neighborId);
								else
									_queue.Update(neighborId);
							}
						}
						else
						{
							// User wants to visit this node after shortest path searching.
							AddData(neighbor, tmpCost, arc);
							if (OnVisitNode(neighbor))
							{
								// add node in visited list to order later to mark it as visited
								_queue.Add(_datas.Count - 1);
							}
							else if (VisitParameters.RemoveFromVisitedOnStop)
							{
								_nodeToDataIndex.Remove(neighbor);
								_datas.RemoveAt(_datas.Count - 1);
							}
							else
							{
								var stoppedData = _datas[_datas.Count - 1];
								stoppedData.Stopped = true;
								_datas[_datas.Count - 1] = stoppedData;
							}
						}
					}
				}
            }
        }

		#endregion

		public override bool IsVisitedNode(TNode node)
		{
			return _nodeToDataIndex.ContainsKey(node);
		}

		private void AddData(TNode node, float cost, TArc parentArc)
		{
			NodeData data;
			data.Node = node;
			data.Cost = cost;
			data.ParentArc = parentArc;
			data.Stopped = false;

			_nodeToDataIndex.Add(node, _datas.Count);

			_datas.Add(data);
		}

		/// <summary>
		/// Deliberately empty, so costs and parent arcs survive the base class removing visited
		/// marks.
		/// </summary>
		protected override void RemoveVisitedNode(TNode node)
		{
			// Don't remove from table to preserve result
		}

        /// <summary>
        /// Compare two nodes regarding the distance to the start node.
        /// </summary>
        /// <returns>Min, zero if equal, Max</returns>
        private int Compare(int a, int b)
        {
			NodeData dataA = _datas[a];
			return dataA.Cost.CompareTo(_datas[b].Cost);
        }

    }
}
