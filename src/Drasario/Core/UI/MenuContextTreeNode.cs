/*
 * Builds a tree of menu contexts. Each node holds one context, a parent link and an ordered child
 * list, and a node with no parent is a root. Children are attached either by appending or by
 * inserting after the first child whose context has an exact given type. Removal either moves a
 * node's children up into its parent or recursively destroys a whole subtree. Lookups walk a
 * subtree in pre-order or post-order, matching a context by reference or by exact type, or they
 * climb the parent chain and stop before the root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;

namespace Drasario.Core.UI
{
    public class MenuContextTreeNode
    {
        protected MenuContext _context;

        protected MenuContextTreeNode _parent;
        protected List<MenuContextTreeNode> _children;

        public bool IsLeaf { get { return _children.Count == 0; } }
        public bool IsRoot { get { return _parent == null; } }
        public bool IsFirstLevel { get { return _parent != null && _parent.IsRoot; } }
        /// <summary>
        /// Recurses up the parent links on every access, so the cost grows with the node's depth.
        /// </summary>
        public MenuContextTreeNode Root { get { return IsRoot ? this : _parent.Root; } }

        public int ChildCount { get { return _children != null ? _children.Count : 0; } }
        public List<MenuContextTreeNode> Children { get { return _children; } }

        public MenuContext Context { get { return _context; } }
        public MenuContextTreeNode Parent {
            get { return _parent; }
            protected set { _parent = value; }
        }
        /// <summary>
        /// Counts parent links up to the root. A root has depth 0, its children 1 and their
        /// children 2.
        /// </summary>
        public int Depth {
            get {
                int depth = 0;

                MenuContextTreeNode node = Parent;
                while (node != null) {
                    ++depth;
                    node = node.Parent;
                }

                return depth;
            }
        }

        public MenuContextTreeNode(MenuContext context = null)
        {
            _parent = null;
            _children = new List<MenuContextTreeNode>();
            _context = context;
        }

        /// <summary>
        /// Only overwrites the child's Parent; the list of any former parent still holds the child,
        /// so detach it there first.
        /// </summary>
        public MenuContextTreeNode AddChild(MenuContextTreeNode child)
        {
            _children.Add(child);
            child.Parent = this;
            return child;
        }

        // Insert a child after a specific child context type.
        // Append the child if the specified type is null, insert it first if no child has that type.
        public MenuContextTreeNode InsertChildAfter(MenuContextTreeNode child, Type targetContextType)
        {
            if (targetContextType == null) {
                return AddChild(child);
            }

            int size = _children.Count;
            int index = 0;
            // Matches the exact runtime type, not subclasses. Example: with children of types A, B
            // and C and target B, index becomes 2, so the new child goes between B and C; with a
            // target no child has, index stays 0 and the child goes first.
            for (int i = 0; i < size; ++i) {
                if (_children[i].Context.GetType() == targetContextType) {
                    index = i + 1;
                    break;
                }
            }

            _children.Insert(index, child);
            child.Parent = this;

            return child;
        }

        /// <summary>
        /// Removes the node only if it has a parent or holds a modal context; otherwise it returns
        /// false and changes nothing beyond the optional child removal. A root holding a modal
        /// context keeps its place but has its context destroyed and cleared.
        /// </summary>
        public bool TryRemoveFromTree(bool removeChildren = false)
        {
            if (removeChildren) {
                RemoveChildren();
            }

            if (_parent != null || (_context != null && _context._IsModal)) {
                if (_parent != null) {
                    int size = _children.Count;
                    for (int i = 0; i < size; ++i) {
                        // Moved children are appended to the end of the parent's list, not placed
                        // at this node's former position.
                        _parent.AddChild(_children[i]);
                    }
                    _children.Clear();
                    _parent.TryDetachChild(this);
                }

                if (_context != null) {
                    _context.Destroy();
                }
                _context = null;
                return true;
            }

            return false;
        }

        // The children are destroyed but are not removed from the parent's children.
        public void RemoveChildren()
        {
            // Recursing first empties each child's subtree before the child itself is removed, so
            // destruction proceeds from the leaves up.
            int size = _children.Count;

            for (int i = 0; i < size; ++i) {
                _children[i].RemoveChildren();
            }

            if (size > 0) {
                MenuContextTreeNode[] destroy = new MenuContextTreeNode[size];

                // The copy is needed because each child's TryRemoveFromTree calls back into
                // TryDetachChild on this node, which removes entries from _children while this
                // loop runs.
                _children.CopyTo(destroy);
                for (int i = 0; i < destroy.Length; ++i) {
                    destroy[i].TryRemoveFromTree();
                }
                _children.Clear();
                destroy = null;
            }
        }

        /// <summary>
        /// Clears Parent only when it points to this node, and returns whether the child was
        /// actually found in this node's list.
        /// </summary>
        public bool TryDetachChild(MenuContextTreeNode child)
        {
            if (child.Parent == this) {
                child.Parent = null;
            }

            return _children.Remove(child);
        }

        /// <summary>
        /// Also returns true when node is this node itself; otherwise it walks up the parent chain
        /// until it finds node or passes the root.
        /// </summary>
        public bool IsChildOf(MenuContextTreeNode node)
        {
            return this == node || (_parent != null && _parent.IsChildOf(node));
        }

        /// <summary>
        /// Checks this node before its children. The comparison is by reference, so a null context
        /// matches the first node that has none, such as a root built without a context.
        /// </summary>
        public MenuContextTreeNode SearchContextPreOrder(MenuContext context)
        {
            if (Context == context) {
                return this;
            }

            for (int i = 0; i < _children.Count; ++i) {
                MenuContextTreeNode node = _children[i].SearchContextPreOrder(context);
                if (node != null) {
                    return node;
                }
            }

            return null;
        }

        public MenuContextTreeNode SearchContextPreOrder(Type contextType)
        {
            // A node without a context is skipped, as in the post-order version.
            if (Context != null && Context.GetType() == contextType) {
                return this;
            }

            for (int i = 0; i < _children.Count; ++i) {
                MenuContextTreeNode node = _children[i].SearchContextPreOrder(contextType);
                if (node != null) {
                    return node;
                }
            }

            return null;
        }

        /// <summary>
        /// Children are searched before the node itself, so the deepest match in the leftmost
        /// branch is returned ahead of any ancestor that also matches.
        /// </summary>
        public MenuContextTreeNode SearchContextPostOrder(MenuContext context)
        {
            for (int i = 0; i < _children.Count; ++i) {
                MenuContextTreeNode node = _children[i].SearchContextPostOrder(context);
                if (node != null) {
                    return node;
                }
            }

            if (Context == context) {
                return this;
            }

            return null;
        }

        public MenuContextTreeNode SearchContextPostOrder(Type contextType)
        {
            for (int i = 0; i < _children.Count; ++i) {
                MenuContextTreeNode node = _children[i].SearchContextPostOrder(contextType);
                if (node != null) {
                    return node;
                }
            }

            if (Context != null && Context.GetType() == contextType) {
                return this;
            }

            return null;
        }

        public MenuContextTreeNode SearchContextInParents(MenuContext context)
        {
            if (Context == context) {
                return this;
            }

            // The climb stops before the root, so a root's context is compared only when the
            // search starts at the root itself.
            if (_parent != null && !_parent.IsRoot) {
                return _parent.SearchContextInParents(context);
            }

            return null;
        }

        public MenuContextTreeNode SearchContextInParents(Type contextType)
        {
            // Unlike the subtree searches, this uses IsAssignableFrom, so a context of a derived
            // type or one implementing an interface type also matches.
            if (Context != null && contextType.IsAssignableFrom(Context.GetType())) {
                return this;
            }

            if (_parent != null && !_parent.IsRoot) {
                return _parent.SearchContextInParents(contextType);
            }

            return null;
        }
    }
}
