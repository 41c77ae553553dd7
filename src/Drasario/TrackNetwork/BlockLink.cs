/*
 * Models a track block as a graph node that holds two connection road nodes and the road arcs
 * between them, and derives its spline, neighbours and smoothed Bézier curve from them. SplineArc,
 * the first arc from connection 0 to connection 1, is the base for the tangent, vertex, Bézier and
 * neighbour queries. GetNextBlock walks the arcs around an end node to find the adjoining block,
 * and ComputeSmoothTangents uses those neighbours to fill the control points that GetSmoothBezier
 * reads. A static edit counter, shared by all nodes of one closed generic type, stamps a node each
 * time Invalidate runs. Blocks also create and name their own scene object under the track, and
 * BlockLinkGraph forwards destruction to every block it holds.
 */
using UnityEngine;
using System.Collections.Generic;
using Drasario.RoadGraph;
using Drasario.Serialization;
using Drasario.Common;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// The self-referencing constraint gives each closed type its own static edit counter and
    /// LockInvalidate flag.
    /// </summary>
    public class BlockNode<TNode> : NodeLink<TNode> where TNode : BlockNode<TNode>
    {
        #region Fields.

        [DtdSerializeField]
        private Track _track;
        [DtdSerializeField]
        private List<RoadNode> _connections;
        [DtdSerializeField]
        private ArcList<RoadArc> _roadArcs;
        [DtdSerializeField]
        private bool						_deformable;
        [DtdSerializeField]
        private bool						_anchor;
        /// <summary>
        /// These are control points, not directions: ComputeSmoothTangents stores an endpoint plus
        /// a scaled direction here, and they hold old or default values until that method runs.
        /// </summary>
        [DtdSerializeField]
        private Vector3						_smoothTangentIn;
        [DtdSerializeField]
        private Vector3						_smoothTangentOut;

        /// <summary> Deform version </summary>
        private int _editTime = 1;
        /// <summary> Asset version </summary>
        private static int _editCount = 0;

        private GameObject				_gameObject;

        /// <summary>
        /// Static per closed generic type; while it is true, Invalidate leaves both counters
        /// unchanged.
        /// </summary>
        public static bool				LockInvalidate = false;

        #endregion

        #region Constructor and destructor.

        /// <summary>
        /// Both collections start empty, so SplineArc, SourceNode and TargetNode throw until at
        /// least two connections are added.
        /// </summary>
        public BlockNode()
            : base()
        {
            _connections = new List<RoadNode>();
            _roadArcs = new ArcList<RoadArc>();
        }

        #endregion

        #region Properties.

        [ShowInDebug]
        public List<RoadNode> Connections
        {
            get { return _connections; }
            set { _connections = value; }
        }

        [ShowInDebug]
        public ArcList<RoadArc> RoadArcs
        {
            get { return _roadArcs; }
            set { _roadArcs = value; }
        }

        [HideInInspector]
        public Track Track
        {
            get { return _track; }
            set { _track = value; }
        }
        
        [HideInInspector]
        public bool Deformable
        {
            get { return _deformable; }
            set { _deformable = value; }
        }

        public bool Anchor
        {
            get { return _anchor; }
            set { _anchor = value; }
        }

        /// <summary>
        /// New nodes start with an edit time of 1, so they are not valid; the value becomes zero
        /// only through the EditTime setter or through SetValid while the shared count is zero, as
        /// after ResetEditCount with no Invalidate since.
        /// </summary>
        [HideInInspector]
        public bool IsValid
        {
            get { return _editTime == 0; }
        }

        /// <summary>
        /// Name of the asset.
        /// </summary>
        public string Name
        {
            // Without a scene object the name falls back on the index, so index 3 gives "Block_3 -
            // NO GAMEOBJECT".
            get
            {
                if (GameObject == null)
                    return "Block_" + Index + " - NO GAMEOBJECT";
                return GameObject.name;
            }
        }

        public Transform Transform
        {
            get
            {
                return GameObject== null ? null : GameObject.transform;
            }
        }
        
        /// <summary>
        /// Related asset.
        /// </summary>
        [HideInInspector]
        public GameObject GameObject
        {
            get { return _gameObject; }
            set { _gameObject = value; }
        }

        public RoadArc SplineArc
        {
            get
            {
                // Looks up the arc from connection 0 toward connection 1 on every call, and throws
                // when fewer than two connections exist.
                return _connections[0].GetFirstArc(_connections[1]);
            }
        }

        [ShowInDebug]
        public RoadNode				VertexIn
        {
            get { return SplineArc.SourceNode; }
        }

        [ShowInDebug]
        public RoadNode				VertexOut
        {
            get { return SplineArc.TargetNode; }
        }
        
        /// <summary>
        /// Tangent at the starting point of the spline.
        /// </summary>
        [HideInInspector]
        public Vector3 TangentIn
        {
            get { return SplineArc.TangentIn; }
        }

        /// <summary>
        /// Tangent at the ending point of the spline.
        /// </summary>
        [HideInInspector]
        public Vector3 TangentOut
        {
            get { return SplineArc.TangentOut; }
        }
        
        public RoadNode SourceNode
        {
            get
            {
                return _connections[0];
            }
        }

        public RoadNode TargetNode
        {
            get
            {
                return _connections[1];
            }
        }

        [ShowInDebug]
        public NodeList<RoadNode> RoadNodes
        {
            get
            {
                // Collects each arc endpoint once, in order of first appearance, so arcs A→B and
                // B→C give A, B, C. Contains is a linear scan, so the cost grows with the square
                // of the node count.
                NodeList<RoadNode> list = new NodeList<RoadNode>();

                for(int i = 0 ; i < RoadArcs.Count ; ++i)
                {
                    RoadArc arc = RoadArcs[i];
                    if (!list.Contains(arc.SourceNode))
                        list.Add(arc.SourceNode);
                    if (!list.Contains(arc.TargetNode))
                        list.Add(arc.TargetNode);
                }

                return list;
            }
        }

        /// <summary> Deform version </summary>
        [HideInInspector]
        public int EditTime
        {
          get { return _editTime; }
          set { _editTime = value; }
        }

        /// <summary> Asset version </summary>
        public static int EditCount
        {
          get
          {
            return _editCount;
          }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Advances the shared count and stamps this node with the new value: with the count at 4,
        /// both become 5, so the node invalidated most recently holds the highest EditTime.
        /// </summary>
        public void Invalidate()
        {
            if (LockInvalidate == false)
                _editCount = _editTime = _editCount + 1;
        }
        
        /// <summary>
        /// Copies the shared count, so this node's EditTime matches the count at the time of the
        /// call.
        /// </summary>
        public void SetValid()
        {
          _editTime = _editCount;
        }

        public static void ResetEditCount()
        {
            _editCount = 0;
        }

        public Block GetNextBlock()
        {
            // Both neighbour lookups need the two end nodes, so a block with fewer connections has
            // no neighbours.
            if (Connections.Count < 2)
                return null;

            RoadArc arc;
            return GetNextBlock(TargetNode, out arc);
        }

        public Block GetPreviousBlock()
        {
            if (Connections.Count < 2)
                return null;

            RoadArc arc;
            // The previous block is found by the same walk, started at the source end instead of
            // the target end.
            return GetNextBlock(SourceNode, out arc);
        }

        /// <summary>Return the basis for a bezier curve</summary>
        public CubicBezier			GetBezier()
        {
            return SplineArc.GetBezier();
        }

        /// <summary>Return the basis for a bezier curve</summary>
        public CubicBezier			GetSmoothBezier()
        {
            // Uses the control points from the last ComputeSmoothTangents call, while GetBezier
            // takes the arc's own curve.
            return new CubicBezier(SourceNode.Position, _smoothTangentIn, _smoothTangentOut, TargetNode.Position);
        }

        public Block GetNextBlock(RoadNode node, out RoadArc arc)
        {
            // Starting from SplineArc, asks the end node for the arc after the current one and
            // skips arcs whose parent is this block. Coming back to SplineArc means a full turn
            // round the node found no other block, and a null arc means the node has no next arc.
            arc = SplineArc;
            while (true)
            {
                arc = node.GetNextArc(arc);
                if (arc == null)
                {
                    return null;
                }

                if (arc != SplineArc)
                {
                    if (!RoadArcExtension.GetParent(arc).Equals(this))
                    {
                        return RoadArcExtension.GetParent(arc);
                    }
                }
                else
                    return null;
            }
        }

        public RoadNode GetNextNode(RoadNode node, out RoadArc arc)
        {
            Block block = GetNextBlock(node, out arc);
            if (block != null)
            {
                // Returns the far end of the neighbour's arc, whichever endpoint is not the shared
                // node.
                return arc.SourceNode == node ? arc.TargetNode : arc.SourceNode;
            }
            return null;
        }

        public void ComputeSmoothTangents()
        {
            RoadArc nextInArc;
            RoadArc nextOutArc;
            RoadNode nextIn = GetNextNode(SourceNode, out nextInArc);
            RoadNode nextOut = GetNextNode(TargetNode, out nextOutArc);

            Vector3 dirIn;
            Vector3 dirOut;

            // Next to a deformable neighbour, the start direction runs from the neighbour's far
            // node to this block's target, so both blocks share one tangent line at the joint:
            // nextIn at (-3,0,0) and target at (3,0,0) give (1,0,0). Otherwise the arc's own start
            // tangent direction is kept.
            if (nextIn != null && RoadArcExtension.GetParent(nextInArc).Deformable)
            {
                dirIn = (TargetNode.Position - nextIn.Position).normalized;
            }
            else
            {
                dirIn = TangentIn.normalized;
            }

            // Mirrors the start case: the direction points from the next block's far node back
            // toward this block's source.
            if (nextOut != null && RoadArcExtension.GetParent(nextOutArc).Deformable)
            {
                dirOut = -(nextOut.Position - SourceNode.Position).normalized;
            }
            else
            {
                dirOut = TangentOut.normalized;
            }

            // Control points sit one third of the chord from each end: a source at (0,0,0), a
            // target at (3,0,0) and a dirIn of (1,0,0) put the first point at (1,0,0).
            float length = (TargetNode.Position - SourceNode.Position).magnitude / 3;
            _smoothTangentIn = SourceNode.Position + dirIn * length;
            _smoothTangentOut = TargetNode.Position + dirOut * length;
        }

        public void CreateGameObject()
        {
            // Requires Track to be set; the object is parented under the track, tagged with
            // DontSave's tag, and carries a BlockComponent holding this block's index.
            GameObject go = new GameObject();
            go.transform.parent = Track.Transform;
            go.tag = DontSave.TagName;
            go.transform.hideFlags = HideFlags.HideInInspector;
            BlockComponent component = go.AddComponent<BlockComponent>();
            component.BlockIndex = Index;
            _gameObject = go;

            UpdateName();
        }

        public void UpdateName()
        {
            // Pads the index to three digits, so index 7 gives Block_007; requires the object made
            // by CreateGameObject.
            _gameObject.name = string.Format("Block_{0:000}", Index);
        }
        
        #endregion

        /// <summary>
        /// Clears only the track reference; after this, Detach and CreateGameObject would throw,
        /// since both read Track.
        /// </summary>
        public virtual void OnDestroy()
        {
            // Not owner anymore.
            _track = null;
        }

        public void Detach()
        {
          // Splits the track's block spline graph at each connection node of this block.
          for (int i = 0; i < Connections.Count; ++i)
          {
            Track.BlockSplineGraph.Split(Connections[i], null, true);
          }
        }
    }

    public class BlockLinkGraph : NodeLinkGraph<Block>
    {
      /// <summary>
      /// Forwards destruction to every node, so each one drops its track reference.
      /// </summary>
      public virtual void OnDestroy()
      {
        for (int i = 0; i < Nodes.Count; i++)
        {
            Nodes[i].OnDestroy();
        }
      }
    }
}
