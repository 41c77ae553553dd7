/*
 * Wraps a spline graph with the editor-facing state around it: serialized visibility and picking
 * toggles, a navigation object made in the constructor, and a selection built on first access, to
 * which all selection queries are forwarded. Undo is grouped per interaction: RegisterUndo records
 * only the first command until UpdateUndo sees a mouse-up and re-arms it. RegisterUndo calls into
 * Container, so Container must be set before it is used.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Serialization;

namespace Drasario.RoadGraph
{
    public class SplineGraphHandler<TNode, TArc>
        where TNode : SplineNode<TNode, TArc> 
        where TArc : SplineArc<TNode, TArc>
    {
        /// <summary>
        /// Display and picking toggles persisted through DtdSerializeField and exposed through the
        /// matching properties below.
        /// </summary>
        [DtdSerializeField]
        bool _enabled = true;
        [DtdSerializeField]
        bool _showCurve = true;
        [DtdSerializeField]
        bool _showPositions = true;
        [DtdSerializeField]
        bool _tangentsVisible = false;
        [DtdSerializeField]
        bool _showOnlySelecteds = true;
        [DtdSerializeField]
        bool _showArrows = true;
        [DtdSerializeField]
        bool _showDisabled = false;
        [DtdSerializeField]
        bool _pickArc = false;

        [DtdSerializeField]
        SplineGraph<TNode, TArc>  _splineGraph;
        [DtdSerializeField]
        SplineNavigation _navigation;
        
        Vector3[] _positions;
        
        /// <summary>
        /// True from the first RegisterUndo of an interaction until UpdateUndo sees a mouse-up;
        /// while set, further RegisterUndo calls mark the container dirty but record no new undo
        /// step.
        /// </summary>
        bool _initializedCommand;
        string _currentCommand;
        
        SplineSelection<TNode, TArc> _selection;
        public ComponentContainer Container { get; set; }
        public SplineSelection<TNode, TArc> Selection { get { return GetOrCreateSelection(); } }

        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public bool ShowCurve { get { return _showCurve; } set { _showCurve = value; } }
        public bool ShowPositions { get { return _showPositions; } set { _showPositions = value; } }
        public bool ShowTangents { get { return _tangentsVisible; } set { _tangentsVisible = value; } }
        public bool ShowOnlySelecteds { get { return _showOnlySelecteds; } set { _showOnlySelecteds = value; } }
        public bool ShowArrows { get { return _showArrows; } set { _showArrows = value; } }
        public bool ShowDisabled { get { return _showDisabled; } set { _showDisabled = value; } }

        public bool PickArc { get { return _pickArc; } set { _pickArc = value; } }

        public SplineNavigation Navigation { get { return _navigation; } }
        public SplineGraph<TNode, TArc> SplineGraph { get { return _splineGraph; } }

        /// <summary>
        /// The first selected item, read at index 0.
        /// </summary>
        public object SelectedObject
        {
            get 
            { 
                return GetSelectedObject(0);
            }
        }
        public int SelectionCount
        {
            get
            {
                return Selection.Count;
            }
        }

        public SplineGraphHandler(SplineGraph<TNode, TArc> splineGraph)
        {
            _splineGraph = splineGraph;
            _navigation = new SplineNavigation();
        }

        /// <summary>
        /// Created once with the graph and whatever Container holds at that moment; assigning
        /// Container later does not reach an existing selection.
        /// </summary>
        SplineSelection<TNode, TArc> GetOrCreateSelection()
        {
            if (_selection == null) 
            {
                _selection = new SplineSelection<TNode, TArc>(_splineGraph, Container);
            }
            return _selection;
        }

        /// <summary>
        /// Example: a drag that calls RegisterUndo("Move") every frame records one undo entry on
        /// the first call, and later calls only SetDirty until mouse-up.
        /// </summary>
        public void RegisterUndo(string commandName)
        {
            _currentCommand = commandName;
            Container.SetDirty();

            if(!_initializedCommand)
            {
                _initializedCommand = true;
                Container.UndoRecord(_currentCommand);

                // Cleared right after recording; UpdateUndo checks the flag itself, so it is still
                // reset on mouse-up.
                _currentCommand = null;
            }
        }
        /// <summary>
        /// Reads Event.current, so it needs an active GUI event; rawType is the unfiltered event
        /// type, so a mouse-up still counts when type reports it as used or ignored.
        /// </summary>
        void UpdateUndo()
        {
            if(_initializedCommand && Event.current.rawType == EventType.MouseUp)
            {
                _currentCommand = null;
                _initializedCommand = false;
            }
        }
        
        public object GetSelectedObject(int index)
        {
            return Selection.GetSelectedObject(index);
        }
        /// <summary>
        /// Type is a generic parameter here, not System.Type; the filtering by that type is done by
        /// the selection.
        /// </summary>
        public List<Type> GetSelectedObjects<Type>() where Type : class
        {
            return Selection.GetSelectedObjects<Type>();
        }

        public bool IsCurveSelected(TArc arc)
        {
            return Selection.IsCurveSelected(arc);
        }

        public bool IsNodeSelected(TNode node)
        {
            return Selection.IsNodeSelected(node);
        }
        
        public void OnSceneGUI()
        {
            
        }
    }
}
