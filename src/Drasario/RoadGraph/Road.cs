/*
 * Wraps a road graph in a component composite and connects it to an editor handle layer.
 * RoadComposite creates the graph handler on first attach with every display option on, and
 * forwards scene GUI calls to it. RoadComponent is the Unity-side container: after
 * deserialization, older data (Version below 2) whose stored instance is a bare road graph is
 * wrapped in a RoadComposite. The non-generic subclasses fix the types to RoadGraph, RoadNode and
 * RoadArc.
 */
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadComposite<TRoadGraph, TNode, TArc> : Composite
        where TRoadGraph : RoadGraph<TNode, TArc>, new()
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        /// <summary>
        /// Serialized with the composite; the handler beside it uses the editor-side attribute
        /// instead.
        /// </summary>
        [Serialization.DtdSerializeField]
        private TRoadGraph _roadGraph;
        [Dtd.DtdEditorSerializeField]
        private RoadGraphHandler<TNode, TArc> _roadGraphHandler;

        public RoadComposite()
        {
            _roadGraph = new TRoadGraph();
        }

        public RoadComposite(TRoadGraph roadGraph)
        {
            _roadGraph = roadGraph;
        }

        public TRoadGraph RoadGraph { get { return _roadGraph; } }

        public RoadGraphHandler<TNode, TArc> RoadGraphHandler { get { return _roadGraphHandler; } }

        /// <summary>
        /// The handler is built only once, but Container is reassigned on every attach so it always
        /// points at the current container.
        /// </summary>
        protected override void OnAttachToContainer(ComponentContainer container)
        {
            base.OnAttachToContainer(container);

            if (_roadGraphHandler == null)
            {
                RoadGraphHandler<TNode, TArc> handler = new RoadGraphHandler<TNode, TArc>(_roadGraph);
                handler.ShowRoadCurves = true;
                handler.ShowRoadSideCurves = true;
                handler.ShowTwists = true;
                handler.ShowWidths = true;
                handler.PickArc = true;
                handler.ShowTangents = true;
                handler.ShowOnlySelecteds = false;
                _roadGraphHandler = handler;
            }
            _roadGraphHandler.Container = container;
        }

        protected override void OnSceneGUI()
        {
            base.OnSceneGUI();

            // The handler exists only after a first attach, so scene GUI before that skips it.
            if (_roadGraphHandler != null)
            {
                _roadGraphHandler.OnSceneGUI();
            }
        }
    }
    public class RoadComposite : RoadComposite<RoadGraph, RoadNode, RoadArc>
    {
        public RoadComposite() { }

        public RoadComposite(RoadGraph roadGraph) : base(roadGraph) { }
    }

    [ExecuteInEditMode]
    [AddComponentMenu("RoadGraph/RoadComponent(RoadGraph)")]
    public class RoadComponent<TRoadGraph, TNode, TArc> : ComponentContainer<RoadComposite<TRoadGraph, TNode, TArc>>, ISerializationCallbackReceiver
        where TRoadGraph : RoadGraph<TNode, TArc>, new()
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc>
    {
        public TRoadGraph RoadGraph { get { return Instance.RoadGraph; } }

        /// <summary>
        /// Explicit interface member that forwards to a virtual method, so subclasses can change
        /// the migration.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            OnAfterDeserialize();
        }

        protected virtual void OnAfterDeserialize()
        {
            // Migrates data from Version 1 and earlier: a stored bare graph becomes the graph of a
            // new composite. Any other stored object is left untouched.
            if (DtdInstance.Version < 2)
            {
                TRoadGraph roadGraph = DtdInstance.Instance as TRoadGraph;
                if (roadGraph != null)
                {
                    DtdInstance.Instance = new RoadComposite<TRoadGraph, TNode, TArc>(roadGraph);
                }
            }
        }
        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Adds the road graph as a component of the composite when it has none, before base attach
        /// runs.
        /// </summary>
        protected override void OnAttachToContainer()
        {
            if (Instance.GetComponent<RoadGraph>() == null)
            {
                Instance.AddComponent(RoadGraph);
            }
            base.OnAttachToContainer();
        }
    }
    /// <summary>
    /// Overrides the migration so that old data becomes the non-generic RoadComposite, not the
    /// generic base type the parent class would create.
    /// </summary>
    public class RoadComponent : RoadComponent<RoadGraph, RoadNode, RoadArc>
    {
        protected override void OnAfterDeserialize()
        {
            if (DtdInstance.Version < 2)
            {
                RoadGraph roadGraph = DtdInstance.Instance as RoadGraph;
                if (roadGraph != null)
                {
                    DtdInstance.Instance = new RoadComposite(roadGraph);
                }
            }
        }
    }
}
