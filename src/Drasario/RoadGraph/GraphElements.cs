using System;
using System.Collections.Generic;
using Drasario.Common;
using UnityEngine;
using Drasario.Serialization;

namespace Drasario.RoadGraph
{
	#region core

	/// <summary>
	/// This class is the base class for graph elements
	/// </summary>
	public class Item<TNode, TArc>
		where TNode: Node<TNode, TArc>
		where TArc: Arc<TNode, TArc>
	{
		/// <summary>
		/// Index and graph are set only through the internal setters, so the owning graph keeps
		/// indexes consistent with its lists.
		/// </summary>
		[DtdSerializeField]
		private int _index;
		[DtdSerializeField]
		private Graph<TNode, TArc> _graph;

		#region public properties
		
		/// <summary>
		/// Get the index of this item
		/// </summary>
		public int Index { get { return _index; } }
        /// <summary>
        /// Get the owner graph
        /// </summary>
        [HideInInspector]
		public Graph<TNode, TArc> Graph { get { return _graph; } }

		#endregion

		#region debug

		override public string ToString()
		{
			return string.Format("{0} ({1})", base.ToString(), _index.ToString());
		}

		#endregion

		#region friends
		
		/// <summary>
		/// Set the index of this item (use by Graph)
		/// </summary>
		internal void _InternalSetIndex(int index)
		{
			_index = index;
		}
		
		/// <summary>
		/// Set the graph of this item (use by graph)
		/// </summary>
		internal void _InternalSetGraph(Graph<TNode, TArc> graph)
		{
			_graph = graph;
		}
		#endregion

	}

	/// <summary>
	/// This class is the base class for graph arc
	/// </summary>
	public class Arc<TNode, TArc>: Item<TNode, TArc>
		where TNode: Node<TNode, TArc>
		where TArc: Arc<TNode, TArc>
	{
		#region shared private values

		[DtdSerializeField]
		private TNode _sourceNode;
		[DtdSerializeField]
		private TNode _targetNode;

		public Arc(TNode sourceNode, TNode targetNode)
		{
			_InternalSetNodes(sourceNode, targetNode);
		}

		#endregion
		#region internal properties

		/// <summary>
        /// Get the arc as the defined type arc
        /// </summary>
        [HideInInspector]
		protected TArc This { get { return (TArc)this; } }

		#endregion
		#region public properties
		
		/// <summary>
		/// Node at the source of this arc
		/// </summary>
		public TNode SourceNode { get { return _sourceNode; } }
		/// <summary>
		/// Node at the target of this arc
		/// </summary>
		public TNode TargetNode { get { return _targetNode; } }

		#endregion

		#region public methods
		
		/// <summary>
		/// Copy the arc data 
		/// </summary>
		virtual public void CopyDataFrom(TArc arc)
		{
		}

		/// <summary>
		/// Swaps the two end nodes only. Node arc lists and any recorded reversed flags are not
		/// updated.
		/// </summary>
		virtual public void Reverse()
		{
			TNode node = _targetNode;
			_targetNode = _sourceNode;
			_sourceNode = node;
		}
		
		#endregion
		#region friends
		
		internal void _InternalSetNodes(TNode sourceNode, TNode targetNode)
		{
			_sourceNode = sourceNode;
			_targetNode = targetNode;
		}
		#endregion
	}

	/// <summary>
	/// This class is the base class for graph node
	/// </summary>
	public class Node<TNode, TArc>: Item<TNode, TArc> 
		where TNode: Node<TNode, TArc>
		where TArc: Arc<TNode, TArc>
	{
		[DtdSerializeField]
		ArcList<TArc> _arcs = new ArcList<TArc>();

        /// <summary>
        /// Get the node as the defined type node
        /// </summary>
        [HideInInspector]
        protected TNode This { get { return (TNode)this; } }

		#region methods

		/// <summary>
		/// Arcs coming from or going to this node
		/// </summary>
		public ArcCollection<TArc> Arcs { get { return _arcs; } }

		/// <summary>
		/// Clone this node by copying data in a new node of the same type
		/// </summary>
		/// <returns></returns>
		virtual public TNode Clone()
		{
			// TNode needs a public parameterless constructor. Only data copied by CopyDataFrom is
			// carried over; arcs are not copied.
			TNode node = Activator.CreateInstance<TNode>();
			node.CopyDataFrom(this.This);
			return node;
		}

		/// <summary>
		/// Copy data from the given node
		/// </summary>
		virtual public void CopyDataFrom(TNode node)
		{
		
		}

		/// <summary>
		/// Get the arc which follows the given arc around this node
		/// </summary>
		public TArc GetNextArc(TArc arc)
		{
			ArcCollection<TArc> arcs = Arcs;
			// there must be at least 2 arcs to get the next
			if (arcs.Count <= 1) return null;

			for (int a = 0; a < arcs.Count; a++)
			{
				if (arcs[a].Equals(arc))
				{
					// The modulo wraps around, so the arc after the last one is the first. With
					// two arcs, each one returns the other.
					return arcs[(a + 1) % arcs.Count];
				}
			}
			return null;
		}

		/// <summary>
		/// Get the arc which follows the given arc around this node
		/// </summary>
		public TArc GetNextArc(TArc arc, out TNode oppositeNode)
		{
			TArc nextArc = GetNextArc(arc);
			if (nextArc == null)
			{
				oppositeNode = null;
				return null;
			}
			if (nextArc.TargetNode == this)
			{
				oppositeNode = nextArc.SourceNode;
			}
			else
			{
				oppositeNode = nextArc.TargetNode;
			}
			return nextArc;
		}

		/// <summary>
		/// Get the first arc which outs of this node
		/// </summary>
		public TArc GetFirstOutwardArc()
		{
			ArcCollection<TArc> arcs = Arcs;
			for (int a = 0; a < arcs.Count; ++a )
			{
				TArc arc = arcs[a];
				if (arc.SourceNode == this) return arc;
			}
			return null;
		}

		/// <summary>
		/// Get the first arc which goes to this node
		/// </summary>
		public TArc GetFirstInwardArc()
		{
			ArcCollection<TArc> arcs = Arcs;
			for (int a = 0; a < arcs.Count; ++a )
			{
				TArc arc = arcs[a];
				if (arc.TargetNode == this) return arc;
			}

			return null;
		}

		/// <summary>
		/// Get the first inwards or the first outwards arc in this node 
		/// </summary>
		public TArc GetFirstArc(bool outwardFirst)
		{
			// Tries the preferred direction first and falls back to the other one. Returns null
			// only when the node has no arcs.
			TArc arc = outwardFirst ? GetFirstOutwardArc() : GetFirstInwardArc();
			if (arc == null)
			{
				 arc = outwardFirst ? GetFirstInwardArc() : GetFirstOutwardArc();
			}
			return arc;
		}

		/// <summary>
		/// Compute the search path between two nodes
		/// </summary>
		public Path<TNode, TArc> ComputePath(TNode target)
		{
			// Stops the depth-first search when target is reached and builds the path from the
			// parent arcs. If target is unreachable, the path comes back empty. The path is the
			// depth-first route, not necessarily the shortest.
			Path<TNode, TArc> path = new Path<TNode, TArc>();

			UndirectedDepthFirstSearch<TNode, TArc> dfs = new UndirectedDepthFirstSearch<TNode, TArc>();
			dfs.VisitNode += delegate(TNode node, VisitParameters parameters) 
			{
				if (node == target)
				{
					dfs.CompletePath(ref path, node);
					parameters.Stop();
				}
			};

			dfs.Visit(this.This);

			return path;
		}
		#endregion
	}

    #endregion

    #region collections

    /// <summary>
	/// Collection of graph items with indexed methods
	/// 
	/// Setter are not public to keep integrity of elements and indexes.
	/// </summary>
	public class IndexedCollection<Type> : System.Collections.IEnumerable
	{
		[DtdSerializeField]
		protected List<Type> _list = new List<Type>();

		public int Count { get { return _list.Count; } }
		#region public properties
		
		/// <summary>
		/// The indexer is read-only. Only the list subclasses can change contents, which keeps
		/// indexes meaningful.
		/// </summary>
		public Type this[int index] { get { return _list[index]; } }
		
		public Type FirstOrDefault { get { return (_list.Count == 0 ? default(Type) : _list[0]); } }
		public Type LastOrDefault { get { return (_list.Count == 0 ? default(Type) : _list[_list.Count-1]); } }
		
		public bool IsEmpty { get { return _list.Count == 0; } }

		#endregion
		#region constructors

		public IndexedCollection()
		{

		}
		
		public IndexedCollection(IEnumerable<Type> collection) 
		{
			_list.AddRange(collection);
		}

		#endregion
		#region IEnumerable interface implementation

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
		
		#endregion
		#region methods
		public bool Contains(Type arc)
		{
			return _list.Contains(arc);
		}

		public int IndexOf(Type arc)
		{
			return _list.IndexOf(arc);
		}

		/// <summary>
		/// Convert this collection to a list of the item's type
		/// </summary>
		public List<Type> ToList()
		{
			return new List<Type>(_list);
		}
		
		/// <summary>
		/// Convert this collection to an array of the item's type
		/// </summary>
		public Type[] ToArray()
		{
			return _list.ToArray();
		}
		
		
		#endregion
	}

	/// <summary>
	/// Collection of arcs
	/// </summary>
	public class ArcCollection<TArc>: IndexedCollection<TArc>
	{
	}

	/// <summary>
	/// Collection of nodes with indexed methods, each node can be refered by its index in the list (arcs for example)
	/// </summary>
	public class NodeCollection<TNode>: IndexedCollection<TNode>
	{
	}

	#endregion

	#region lists

	public class ArcList<TArc>: ArcCollection<TArc>
	{
		#region public methods
		
		/// <summary>
		/// Add an arc to this list
		/// </summary>
		public void Add(TArc arc)
		{
			_list.Add(arc);
		}
		/// <summary>
		/// Remove an arc from this list
		/// </summary>
		public void Remove(TArc arc)
		{
			_list.Remove(arc);
		}
		/// <summary>
		/// Clear all arcs from this list
		/// </summary>
		public void Clear()
		{
			_list.Clear();
		}
		/// <summary>
		/// Add a range of arcs
		/// </summary>
		public void AddRange(ArcCollection<TArc> list)
		{
			// Items are added one at a time through Add, so duplicates are kept.
			for (int a = 0; a < list.Count; a++) Add(list[a]);
		}
		#endregion
	}

	public class NodeList<TNode>: NodeCollection<TNode>
	{
		#region public methods
		
		/// <summary>
		/// Add a node to this list
		/// </summary>
		public void Add(TNode node)
		{
			_list.Add(node);
		}
		/// <summary>
		/// Remove a node from this list
		/// </summary>
		public void Remove(TNode node)
		{
			_list.Remove(node);
		}
		/// <summary>
		/// Clear all nodes from this list
		/// </summary>
		public void Clear()
		{
			_list.Clear();
		}
		/// <summary>
		/// Add a range of nodes
		/// </summary>
		public void AddRange(NodeCollection<TNode> list)
		{
			for (int a = 0; a < list.Count; a++) Add(list[a]);
		}
		#endregion
	}

	#endregion
}
