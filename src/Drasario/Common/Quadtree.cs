using UnityEngine;

namespace Drasario.Common
{
    /// <summary>
    /// Composite node quadtree.
    /// </summary>
    /// <typeparam name="ItemType">The type of the contained items.</typeparam>
    /// <objective>Data structure to get a benefit on vertice per triangle ratio.</objective>
    public	class	Quadtree<ItemType>	{
        #region	Constructors
        /// <summary>
        /// Constructor.
        /// </summary>
        public	Quadtree()	{
            // Until Initialize succeeds, the root is a single leaf with default bounds, so every
            // accepted item lands in it.
            _depthMax = 0;
            _root = new QuadtreeNode<ItemType>();
        }
        #endregion	//	Constructors


        #region	Comparison operators
        /// <summary>
        /// Determines whether [is] [the specified object].
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        public	override	bool	Equals(object obj)	{
            if (obj == null || !GetType().Equals(obj.GetType()))
                return false;

            var node = obj as Quadtree<ItemType>;
            // The GetType check above guarantees node is not null here.
            if (_depthMax != node._depthMax)
                return false;

            return _root.Equals(node._root);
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

        #region	Public Methods
        /// <summary>
        /// Initializes the specified maximal depth in the quadtree and the bounds of the root node.
        /// </summary>
        /// <param name="depthMax">The maximal depth.</param>
        /// <param name="bounds">Bounds of the root node.</param>
        /// <objective>Quadtree computer.</objective>
        public	void	Initialize(int depthMax, Bounds bounds)	{
            // Invalid arguments leave the tree unchanged rather than throwing.
            if (depthMax <= 0 || bounds.size == Vector3.zero)
                return;

            _depthMax = depthMax;
            _root.Initialize(_depthMax, 0, bounds);
        }

        public	bool	AddItem(ItemType item, QuadtreeNode<ItemType>.IsInsideDelegate isInsideDelegate)	{
            return _root.AddItem(item, isInsideDelegate);
        }

        public	bool	ContainsItem(ItemType item, QuadtreeNode<ItemType>.IsInsideDelegate isInsideDelegate)	{
            return _root.ContainsItem(item, isInsideDelegate);
        }

        public bool FindItem(ItemType item, QuadtreeNode<ItemType>.IsInsideDelegate isInsideDelegate, QuadtreeNode<ItemType>.IsEqualDelegate isEqualDelegate, ref ItemType foundItem) {
            return _root.FindItem(item, isInsideDelegate, isEqualDelegate, ref foundItem);
        }

        /// <summary>
        /// Only stores the value. Nodes already built are not rebuilt to the new depth.
        /// </summary>
        public	void	SetDepthMax(int depthMax)	{
            _depthMax = depthMax;
        }

        /// <summary>
        /// The given node is used as is, without being checked against _depthMax.
        /// </summary>
        public	void	SetRoot(QuadtreeNode<ItemType> root)	{
            _root = root;
        }
        #endregion	//	Public Methods


        #region	Private Fields
        private int _depthMax;
        private QuadtreeNode<ItemType> _root;
        #endregion	//	Private Fields
    }
}
