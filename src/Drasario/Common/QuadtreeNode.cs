using System.Collections.Generic;

using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Quadtree node that can be a leaf (item holder) or a node (children holder).
    /// </summary>
    /// <typeparam name="ItemType">The type of the contained items.</typeparam>
    /// <objective>Data structure to get a benefit on vertice per triangle ratio.</objective>
    public class QuadtreeNode<ItemType>
    {
        #region	Public Structures
        /// <summary>
        /// Delegate call to be implemented in case an item may be distributed in several quadtree nodes at the same time, or if item is not initially an AABB
        /// (the item must be in a format for which Bounds can contains the item).
        /// </summary>
        /// <param name="bounds">Bounds of the node in which to find if the item is contained.</param>
        /// <param name="item">Item to test against the bounds.</param>
        public	delegate	bool	IsInsideDelegate(Bounds bounds, ItemType item);

        /// <summary>
        /// Delegate call to be implemented in case an item cannot be compared by a basic '=' operator.
        /// </summary>
        /// <param name="item1">Item 1 to compare against item 2.</param>
        /// <param name="item2">Item 2 to compare against item 1.</param>
        /// <returns></returns>
        public	delegate	bool	IsEqualDelegate(ItemType item1, ItemType item2);
        #endregion	//	Public Structures

        #region	Public Attributes
        public	Bounds	Bounds { get { return _bounds; } }
        #endregion	//	Public Attributes


        #region	Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public QuadtreeNode()
        {
            _depth = 0;
            _bounds = new Bounds();
            _children = new List<QuadtreeNode<ItemType>>(ChildCount);
            _items = new List<ItemType>();
        }
        #endregion	//	Constructors


        #region	Public Static Methods
        /// <summary>
        /// Computes the split bounds corresponding to the specified node bounds used to decide if a child allows to contain an item or not.
        /// </summary>
        /// <param name="bounds">Bounds of the node to split.</param>
        /// <returns>Split bounds.</returns>
        public	static	Bounds[]	ComputeSplitBounds(Bounds bounds)	{
            // Zero-size bounds give an empty array, so a caller that indexes four children must
            // pass non-zero bounds.
            if (bounds.size == Vector3.zero)
                return new Bounds[0];

            // Splits on x and z only, and every child keeps the parent's full y range. Child
            // order: 0 min x/min z, 1 max x/min z, 2 min x/max z, 3 max x/max z. Example: min
            // (0,0,0) and max (10,4,10) give child 1 from (5,0,0) to (10,4,5).
            var min = bounds.min;
            var max = bounds.max;
            var center = bounds.center;

            var splitBounds = new Bounds[ChildCount];

            splitBounds[0] = new Bounds();
            splitBounds[0].SetMinMax(min, new Vector3(center.x, max.y, center.z));

            splitBounds[1] = new Bounds();
            splitBounds[1].SetMinMax(new Vector3(center.x, min.y, min.z), new Vector3(max.x, max.y, center.z));

            splitBounds[2] = new Bounds();
            splitBounds[2].SetMinMax(new Vector3(min.x, min.y, center.z), new Vector3(center.x, max.y, max.z));

            splitBounds[3] = new Bounds();
            splitBounds[3].SetMinMax(new Vector3(center.x, min.y, center.z), max);

            return splitBounds;
        }

        #region	Comparison operators
        /// <summary>
        /// Determines whether [is] [the specified object].
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public	override	bool	Equals(object obj)	{
            if (obj == null || !GetType().Equals(obj.GetType()))
                return false;

            var node = obj as QuadtreeNode<ItemType>;
            // Compares depth, bounds, then children and items pairwise in list order, so the same
            // items in another order are not equal.
            if (_depth != node._depth)
                return false;
            if (_bounds != node._bounds)
                return false;
            if (_children.Count != node._children.Count)
                return false;
            if (_items.Count != node._items.Count)
                return false;

            for (var i = 0; i < _children.Count; ++i)
                if (!_children[i].Equals(node._children[i]))
                    return false;
            // Items are compared with their own Equals. IsEqualDelegate is not used here.
            for (var i = 0; i < _items.Count; ++i)
                if (!_items[i].Equals(node._items[i]))
                    return false;

            return true;
        }

        /// <summary>
        /// Returns the hash code for this instance.
        /// </summary>
        /// <returns>
        /// A 32-bit signed integer that is the hash code for this instance.
        /// </returns>
        public	override	int	GetHashCode()	{
            return base.GetHashCode();
        }
        #endregion	//	Comparison operators
        #endregion	//	Public Static Methods


        #region	Public Methods
        /// <summary>
        /// Initializes the specified maximal depth that the quadtree can reach, the current depth the node is at and the bounds in which the node can contains items.
        /// </summary>
        /// <param name="depthMax">The maximal depth.</param>
        /// <param name="depth">The current depth.</param>
        /// <param name="bounds">The bounds associated to the current node with which its child bounds will be computed when splitting the node.</param>
        public	void	Initialize(int depthMax, int depth, Bounds bounds)	{
            // Negative arguments leave the node as it is.
            if (depthMax < 0 || depth < 0)
                return;

            _depth = depth;
            _bounds = bounds;
            // Replaces the lists, dropping any earlier items and children.
            _children = new List<QuadtreeNode<ItemType>>(ChildCount);
            _items = new List<ItemType>();

            // Nodes at depthMax stay leaves, and the others get four children recursively. From
            // depth 0 with depthMax 3, the tree has 4³ = 64 leaves.
            if (_depth != depthMax)
            {
                var childrenBounds = ComputeSplitBounds(bounds);
                for (var i = 0; i < ChildCount; ++i)
                {
                    var child = new QuadtreeNode<ItemType>();
                    child.Initialize(depthMax, _depth + 1, childrenBounds[i]);
                    _children.Add(child);
                }
            }
        }

        /// <summary>
        /// Recursive call to add an item in the quadtree.
        /// </summary>
        /// <param name="item">The item to add.</param>
        /// <param name="isInsideDelegate">Control/splitting logic supporting multi-context item distribution.</param>
        /// <returns>True if the item could be added into the tree hierarchy, false otherwise.
        ///     </returns>
        public bool AddItem(ItemType item, IsInsideDelegate isInsideDelegate)
        {
            // Items are stored only in leaves. A node whose bounds the delegate rejects ends the
            // descent.
            if (!isInsideDelegate(_bounds, item))
                return false;
            if (IsLeaf())
            {
                _items.Add(item);
                return true;
            }
            // The first child in index order that accepts the item takes it, so an item
            // overlapping several children is stored once.
            for (int i = _children.Count, j = 0; j < i; ++j)
                if (_children[j].AddItem(item, isInsideDelegate))
                    return true;
            return false;
        }

        /// <summary>
        /// Recursive call to find an item in the quadtree.
        /// </summary>
        /// <param name="item">The item to find.</param>
        /// <param name="isInsideDelegate">Control/splitting logic supporting multi-context item distribution.</param>
        /// <returns>True if the item could be found into the tree hierarchy, false otherwise.
        ///     </returns>
        public bool ContainsItem(ItemType item, IsInsideDelegate isInsideDelegate)
        {
            // The delegate must accept the same nodes as when the item was added. Otherwise the
            // item's leaf is pruned from the search.
            if (!isInsideDelegate(_bounds, item))
                return false;
            if (IsLeaf())
                return _items.Contains(item);
            for (int i = _children.Count, j = 0; j < i; ++j)
                if (_children[j].ContainsItem(item, isInsideDelegate))
                    return true;
            return false;
        }

        /// <summary>
        /// Recursive call to find an item in the quadtree.
        /// </summary>
        /// <param name="item">The item to find.</param>
        /// <param name="isInsideDelegate">Control/splitting logic supporting multi-context item distribution.</param>
        /// <returns>True if the item could be found into the tree hierarchy, false otherwise.
        ///     </returns>
        public bool FindItem(ItemType item, IsInsideDelegate isInsideDelegate, IsEqualDelegate isEqualDelegate, ref ItemType foundItem)
        {
            if (!isInsideDelegate(_bounds, item))
                return false;
            // foundItem is written only when a match is found. Otherwise it keeps the caller's
            // value.
            if (IsLeaf())
            {
                // The query is passed first and the stored item second to isEqualDelegate.
                for (int i = _items.Count, j = 0; j < i; ++j)
                    if (isEqualDelegate(item, _items[j]))
                    {
                        foundItem = _items[j];
                        return true;
                    }
                return false;
            }
            for (int i = _children.Count, j = 0; j < i;++j)
                if (_children[j].FindItem(item, isInsideDelegate, isEqualDelegate, ref foundItem))
                    return true;
            return false;
        }

        public	void	SetDepth(int depth)	{
            _depth = depth;
        }

        public	void	SetBounds(Bounds bounds)	{
            _bounds = bounds;
        }

        /// <summary>
        /// Stores the list reference without copying. An empty list makes this node a leaf, since
        /// IsLeaf checks only the child count.
        /// </summary>
        public	void	SetChildren(List<QuadtreeNode<ItemType>> children)	{
            _children = children;
        }

        /// <summary>
        /// Stores the list reference without copying.
        /// </summary>
        public	void	SetItems(List<ItemType> items)	{
            _items = items;
        }
        #endregion	//	Public Methods


        #region	Private Methods
        /// <summary>
        /// Returns true if this node is a leaf (has no children), false otherwise.
        /// </summary>
        /// <returns></returns>
        private	bool	IsLeaf()	{
            // Leaf status comes only from the child count. _depth is not consulted.
            return _children.Count == 0;
        }
        #endregion	//	Private Methods


        #region	Private Static Fields
        private static readonly int ChildCount = 4;
        #endregion	//	Private Static Fields


        #region	Private Fields
        private int _depth;
        private Bounds _bounds;

        private List<QuadtreeNode<ItemType>> _children;
        private List<ItemType> _items;
        #endregion	//	Private Fields
    }
}
