using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.RoadGraph
{
    /// <summary>
    /// Class which handle the selection of spline graph.
    /// </summary>
    public class SplineSelection<TNode, TArc>
        where TNode : SplineNode<TNode, TArc>
        where TArc : SplineArc<TNode, TArc>
    {
        private SplineGraph<TNode, TArc> _splineGraph;
        private ComponentContainer _container;
        private SplineSelectionType _selectedId;
        /// <summary>
        /// Indices point into Nodes or Arcs according to _selectedId; they go stale when those
        /// collections change, which Update checks.
        /// </summary>
        private List<int> _selectedIndexs = new List<int>();
        private Action _selectionChanged;

        /// <summary>
        /// Create selection controller.
        /// </summary>
        public SplineSelection(SplineGraph<TNode, TArc> splineGraph, ComponentContainer container)
        {
            _splineGraph = splineGraph;
            _container = container;
        }

        /// <summary>
        /// Amount of selected items.
        /// </summary>
        public int Count
        {
            get { return _selectedIndexs.Count; }
        }

        /// <summary>
        /// The id of the selected items.
        /// </summary>
        public SplineSelectionType Id
        {
            get { return _selectedId; }
        }

        /// <summary>
        /// Item at the specified index.
        /// </summary>
        /// <param name="index"></param>
        public int this[int index]
        {
            get { return _selectedIndexs[index]; }
        }

        /// <summary>
        /// Allow to know when selection shanged.
        /// </summary>
        public event Action SelectionChanged
        {
            add
            {
                // Removing first makes adding the same handler twice register it once.
                _selectionChanged -= value;
                _selectionChanged += value;
            }
            remove { _selectionChanged -= value; }
        }

        /// <summary>
        /// Query if the item is selected.
        /// </summary>
        /// <param name="index">The the query index.</param>
        /// <returns>Returns true, if the item at the specified index is selected.</returns>
        public bool IsSelected(int index)
        {
            return _selectedIndexs.Contains(index);
        }

        /// <summary>
        /// Indices of selected nodes or curves.
        /// </summary>
        public List<int> SelectedIndexs
        {
            get { return _selectedIndexs; }
        }

        /// <summary>
        /// Select continuous path in specified node selection.
        /// </summary>
        public void CompleteNodesPath()
        {
            List<TNode> completed = SplineGraphTools<TNode, TArc>.CompletePath(GetSelectedObjects<TNode>());

            _selectedIndexs.Clear();

            foreach (TNode node in completed)
                _selectedIndexs.Add(node.Index);
        }

        /// <summary>
        /// Manage simple and multiple selection
        /// </summary>
        public void Select(int index, SplineSelectionType id)
        {
            bool hasChanged = false;

            EventModifiers modifiers = Event.current.modifiers;
            // Any of Control, Shift or Alt makes a multiple selection. This reads Event.current,
            // so it only works during an IMGUI event.
            bool multipleSelection = (modifiers & EventModifiers.Control) != 0;

            multipleSelection = multipleSelection || (modifiers & EventModifiers.Shift) != 0;
            multipleSelection = multipleSelection || (modifiers & EventModifiers.Alt) != 0;

            // Switching between nodes and arcs always clears, since old indices would point into
            // the other collection.
            if (_selectedId != id || !multipleSelection)
            {
                _selectedIndexs.Clear();
                hasChanged = true;
            }

            if (!_selectedIndexs.Contains(index))
            {
                _selectedIndexs.Add(index);
                hasChanged = true;
            }
            else if (multipleSelection)
            {
                _selectedIndexs.Remove(index);
                hasChanged = true;
            }

            // Shift also fills the path between the chosen nodes and forces node mode, even when
            // an arc was clicked.
            if ((modifiers & EventModifiers.Shift) != 0)
            {
                _selectedId = id;
                CompleteNodesPath();
                hasChanged = true;
                id = SplineSelectionType.Node;
            }

            _selectedId = id;

            if (hasChanged)
            {
                _container.SetDirty();
                FireSelectionChanged();
            }
        }

        /// <summary>
        /// Get the first selected element.
        /// </summary>
        public object GetSelectedObject(int index)
        {
            if (_selectedIndexs.Count == 0)
                return null;

            if (index >= _selectedIndexs.Count)
                return null;

            int selectedIndex = _selectedIndexs[index];

            switch (_selectedId)
            {
                case SplineSelectionType.Node:
                    // Out of range indices yield null and are not thrown, so stale selections are
                    // quietly skipped.
                    return selectedIndex < _splineGraph.Nodes.Count ? _splineGraph.Nodes[selectedIndex] : null;
                case SplineSelectionType.Arc:
                    return selectedIndex < _splineGraph.Arcs.Count ? _splineGraph.Arcs[selectedIndex] : null;
            }

            return null;
        }

        /// <summary>
        /// Gather selection in specified object type.
        /// </summary>
        /// <typeparam name="Type">Gather object of specified type.</typeparam>
        /// <returns>Returns the list of objects.</returns>
        public List<Type> GetSelectedObjects<Type>() where Type : class
        {
            List<Type> gather = new List<Type>();

            for (int i = 0; i < Count; i++)
            {
                // Items of another type come back null from the cast and are dropped, so the list
                // can be shorter than Count.
                Type type = GetSelectedObject(i) as Type;

                if (type != null)
                    gather.Add(type);
            }

            return gather;
        }

        /// <summary>
        /// Set the selected curves using arc indexs.
        /// </summary>
        /// <param name="arcIndexes">Arc indexes list.</param>
        /// <param name="fireSelectionChanged">Indicate the selection must fire its event.</param>
        public void SetSelectedCurves(List<int> arcIndexes, bool fireSelectionChanged = true)
        {
            _selectedId = SplineSelectionType.Arc;
            _selectedIndexs.Clear();
            _selectedIndexs.AddRange(arcIndexes);

            if (fireSelectionChanged)
                FireSelectionChanged();
        }

        /// <summary>
        /// Set the selected nodes using node indexs.
        /// </summary>
        /// <param name="nodeIndexs">Node indexes list.</param>
        /// <param name="fireSelectionChanged">Indicate the selection must fire its event.</param>
        public void SetSelectedNodes(List<int> nodeIndexs, bool fireSelectionChanged = true)
        {
            _selectedId = SplineSelectionType.Node;
            _selectedIndexs.Clear();
            _selectedIndexs.AddRange(nodeIndexs);

            if (fireSelectionChanged)
                FireSelectionChanged();
        }

        /// <summary>
        /// Clear the selection.
        /// </summary>
        /// <param name="fireSelectionChanged">Indicate the selection must fire its event.</param>
        public void ClearSelection(bool fireSelectionChanged = true)
        {
            // Clearing an empty selection fires no event.
            if (_selectedIndexs.Count != 0)
            {
                _selectedIndexs.Clear();

                if (fireSelectionChanged)
                    FireSelectionChanged();
            }
        }

        /// <summary>
        /// Indicate if the specified bezier curve is selected.
        /// </summary>
        /// <param name="arc">The curve to query.</param>
        /// <returns>Returns true if the bezier curve is selected.</returns>
        public bool IsCurveSelected(TArc arc)
        {
            if (_selectedId == SplineSelectionType.Arc)
                return _selectedIndexs.Contains(arc.Index);

            // In node mode an arc counts as selected when either end node is selected.
            int nodesCount = _splineGraph.Nodes.Count;

            for (int i = 0, count = _selectedIndexs.Count; i < count; i++)
            {
                int index = _selectedIndexs[i];

                if (index >= nodesCount)
                    continue;

                TNode node = _splineGraph.Nodes[index];

                if (arc.SourceNode == node || arc.TargetNode == node)
                    return true;
            } 

            return false;
        }


        /// <summary>
        /// Indicate if the specified node is selected.
        /// </summary>
        /// <param name="node">The node to query.</param>
        /// <returns>Returns true if the bezier node is selected.</returns>
        public bool IsNodeSelected(TNode node)
        {
            return _selectedId == SplineSelectionType.Node && _selectedIndexs.Contains(node.Index);
        }

        /// <summary>
        /// Must be called when a selection is done and the arc collection has changed.
        /// </summary>
        public void Update()
        {
            switch (_selectedId)
            {
                case SplineSelectionType.Node:
                    for (int i = 0; i < _selectedIndexs.Count; i++)
                    {
                        // One index past the end clears the whole selection, with the event fired.
                        if (_selectedIndexs[i] >= _splineGraph.Nodes.Count)
                        {
                            ClearSelection();
                            return;
                        }
                    }
                    break;
                default:
                    for (int i = 0; i < _selectedIndexs.Count; i++)
                    {
                        if (_selectedIndexs[i] >= _splineGraph.Arcs.Count)
                        {
                            ClearSelection();
                            return;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Fire the selection changed event.
        /// </summary>
        public void FireSelectionChanged()
        {
            if (_selectionChanged != null)
                _selectionChanged();
        }
    }

    public class SplineNodeHandler
    {
        public static SplineNodeHandlerMode Mode;
        public static int WeldNodeIndex;
    }
}
