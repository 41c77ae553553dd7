using UnityEngine;

namespace Drasario.RoadGraph
{
	/// <summary>
	/// A node paired with a travel direction. Equality, == and the hash look only at the node.
	/// </summary>
	public struct OrientedNode<TNode, TArc> where TNode: Node<TNode,TArc> where TArc : Arc<TNode, TArc>
	{
		private TNode _node;
		private bool _reversed;

		public TNode Node
		{
			get { return _node; }
		}

		public bool Reversed
		{
			get { return _reversed; }
		}

		public OrientedNode(TNode node, bool reversed)
		{
			_node = node;
			_reversed = reversed;
		}

		static public implicit operator TNode (OrientedNode<TNode, TArc> node)
		{
			return node.Node;
		}

		/// <summary>
		/// Plain nodes convert with the forward orientation.
		/// </summary>
		static public implicit operator OrientedNode<TNode, TArc>(TNode node)
		{
			return new OrientedNode<TNode, TArc>(node, false);
		}

		static public bool operator == (OrientedNode<TNode, TArc> orientedNode, TNode node)
		{
			return orientedNode.Node == node;
		}

		static public bool operator !=(OrientedNode<TNode, TArc> orientedNode, TNode node)
		{
			return orientedNode.Node != node;
		}

		static public bool operator == (TNode node, OrientedNode<TNode, TArc> orientedNode)
		{
			return orientedNode.Node == node;
		}

		static public bool operator != (TNode node, OrientedNode<TNode, TArc> orientedNode)
		{
			return orientedNode.Node != node;
		}

		public override bool Equals (object instance)
		{
			var node = instance as TNode;
			if (node != null)
			{
				return _node == node;
			}
			if (instance is OrientedNode<TNode, TArc>)
			{
				return ((OrientedNode<TNode, TArc>)instance).Node == _node;
			}
			return false;
		}

		public override int GetHashCode()
		{
			// Throws when the node is null.
			return _node.GetHashCode ();
		}
	}

	public static class OrientedSplineNodeExtensions
	{
		public static Vector3 GetForward<TNode, TArc>(this OrientedNode<TNode, TArc> node) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
		{
            if (!node.Reversed)
            {
                return node.Node.Forward;
            }
            else
            {
                return -node.Node.Forward;
            }
		}

		/// <summary>
		/// When reversed, the roles of forward and backward arcs swap.
		/// </summary>
		public static TArc FirstForwardArc<TNode, TArc>(this OrientedNode<TNode, TArc> node) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
		{
			if (!node.Reversed)
			{
				return node.Node.FirstForwardArc;
			}
			else
			{
				return node.Node.FirstBackwardArc;
			}
		}

		public static bool SlopeLocked<TNode, TArc>(this OrientedNode<TNode, TArc> node) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
		{			
			return node.Node.SlopeLocked;
		}

		public static Matrix4x4 Matrix<TNode, TArc>(this OrientedNode<TNode, TArc> node) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
		{
			return node.Node.GetMatrix(node.Reversed);
		}

		/// <summary>
		/// Searches for the first arc loaded in this node with appropriate preferences.
		/// </summary>
		/// <param name="rightForward">Whether the search choose right first. If the node isn't reversed, parameter needn't be inverted.
		/// If the node is reversed then prefers the width from backward is equivalent to prefers with from forward in regular side.</param>
		/// <returns>true if lane is from backward arcs, otherwise false</returns>
		public static bool GetFirstForwardLocation<TNode, TArc>(this OrientedNode<TNode, TArc> node, bool rightForward) where TNode : SplineNode<TNode, TArc> where TArc : SplineArc<TNode, TArc>
		{
			// The XOR reverses the node's answer when the node is reversed, so the result is
			// relative to the orientation.
			return node.Node.GetFirstForwardLocation(rightForward) != node.Reversed;
		}
	}

}
