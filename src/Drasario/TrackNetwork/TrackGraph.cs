/*
 * Holds a track's three graphs: the road graph, the block spline graph and the block link graph.
 * It also holds their editor handlers and a selection, all driven by the container's life cycle.
 * OnAttachToContainer keeps the TrackComponent and creates any handler not already deserialized,
 * so it must run before OnSceneGUI. OnDestroy clears and releases everything.
 */
using UnityEngine;
using Drasario.Dtd;
using Drasario.Serialization;

namespace Drasario.TrackNetwork
{
    using RoadGraph;

    public class TrackGraph : Composite
    {
        [DtdSerializeField]
        private RoadGraph _roadGraph;
        public RoadGraph RoadGraph => _roadGraph;

        /// <summary>
        /// Saved only in editor data; when absent it is rebuilt in OnAttachToContainer.
        /// </summary>
        [DtdEditorSerializeField]
        private RoadGraphHandler<RoadNode, RoadArc> _roadGraphHandler;
        public RoadGraphHandler<RoadNode, RoadArc> RoadGraphHandler => _roadGraphHandler;

        [DtdSerializeField]
        private BlockSplineGraph _blockSplineGraph;
        public BlockSplineGraph BlockSplineGraph => _blockSplineGraph;

        [DtdEditorSerializeField]
        private RoadGraphHandler<RoadNode, RoadArc> _blockSplineGraphHandler;
        public RoadGraphHandler<RoadNode, RoadArc> BlockSplineGraphHandler => _blockSplineGraphHandler;

        [DtdSerializeField]
        private BlockLinkGraph _blockLinkGraph;
        public BlockLinkGraph BlockLinkGraph => _blockLinkGraph;

        /// <summary>
        /// Null when the container is not a TrackComponent. Transform, GameObject, UndoRecord and
        /// SetDirty all read through it.
        /// </summary>
        private TrackComponent _component;
        [HideInInspector]
        public TrackComponent Component => _component;
        [HideInInspector]
        public Transform Transform => GameObject.transform;
        [HideInInspector]
        public GameObject GameObject => Component.gameObject;
        /// <summary>
        /// True when the link graph's node count differs from the spline graph's arc count. For
        /// example, 4 link nodes and 4 spline arcs give false, while 5 link nodes give true.
        /// </summary>
        [HideInInspector]
        public bool HasJunctions => _blockLinkGraph.Nodes.Count != BlockSplineGraph.Arcs.Count;
        /// <summary>
        /// True when the link graph has as many nodes as the spline graph.
        /// </summary>
        [HideInInspector]
        public bool IsClosed => _blockLinkGraph.Nodes.Count == BlockSplineGraph.Nodes.Count;

        private TrackSelection _selection;

        public TrackGraph()
        {
            _roadGraph = new RoadGraph();
            _blockSplineGraph = new BlockSplineGraph();
            _blockLinkGraph = new BlockLinkGraph();
            _selection = new TrackSelection(this);
        }

        public void Invalidate()
        {
            _blockSplineGraph.Invalidate();
        }

        public virtual void UndoRecord(string commandName)
        {
            Component.UndoRecord(commandName);
        }

        public void SetDirty()
        {
            Component.SetDirty();
        }

        protected override void OnAttachToContainer(ComponentContainer component)
        {
            base.OnAttachToContainer(component);
            // The cast gives null for any other container type.
            _component = component as TrackComponent;

            if (_roadGraphHandler == null)
            {
                _roadGraphHandler = new RoadGraphHandler<RoadNode, RoadArc>(_roadGraph);
                // The road graph handler starts with its curve, positions and tangents hidden; the
                // spline handler keeps its defaults.
                _roadGraphHandler.ShowCurve = false;
                _roadGraphHandler.ShowPositions = false;
                _roadGraphHandler.ShowTangents = false;
            }

            // Set on every attach, including for handlers loaded from saved data.
            _roadGraphHandler.Container = component;

            if (_blockSplineGraphHandler == null)
            {
                _blockSplineGraphHandler = new RoadGraphHandler<RoadNode, RoadArc>(_blockSplineGraph);
            }

            _blockSplineGraphHandler.Container = component;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            _selection.OnEnable();
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            _selection.OnDisable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
             
            // The graphs are cleared before their fields are set to null. The selection is torn
            // down last.
            _roadGraph.Clear();
            _roadGraph = null;

            _blockSplineGraph.Clear();
            _blockSplineGraph = null;

            _blockLinkGraph.OnDestroy();
            _blockLinkGraph = null;

            _roadGraphHandler = null;
            _blockSplineGraphHandler = null;
            _component = null;

            _selection.OnDestroy();
            _selection = null;
        }

        protected override void OnAfterDeserialize(int version)
        {
            base.OnAfterDeserialize(version);
        }

        protected override void OnSceneGUI()
        {
            base.OnSceneGUI();
            RoadGraphHandler.OnSceneGUI();
            BlockSplineGraphHandler.OnSceneGUI();
        }
    }
}
