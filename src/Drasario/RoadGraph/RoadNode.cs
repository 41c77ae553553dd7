/*
 * Road node that stores its geometry as base widths plus ratios. Each absolute width is base ×
 * ratio, and every geometry setter invalidates the node. One ratio scales both road halves, while
 * each road side has its own ratio. Arcs interpolate these values between their two ends. The
 * parent helpers look at the parents of this node's arcs to find which containers meet here.
 */
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.RoadGraph
{
    public class RoadNode<TNode, TArc> : SplineNode<TNode, TArc>
        where TNode : RoadNode<TNode, TArc>
        where TArc : RoadArc<TNode, TArc> {
        /// <summary>
        /// Distances from the curve to each road edge; the defaults give 5 + 5 of road with 4 of
        /// road side each way.
        /// </summary>
        [DtdSerializeField]
        private float _leftRoadWidth = 5f;
        [DtdSerializeField]
        private float _rightRoadWidth = 5f;
        /// <summary>
        /// One ratio shared by both road halves.
        /// </summary>
        [DtdSerializeField]
        private float _roadWidthRatio = 1f;

        [DtdSerializeField]
        private float _leftRoadSideWidth = 4f;
        [DtdSerializeField]
        private float _rightRoadSideWidth = 4f;
        [DtdSerializeField]
        private float _leftRoadSideWidthRatio = 1f;
        [DtdSerializeField]
        private float _rightRoadSideWidthRatio = 1f;

        /// <summary>
        /// Set apart from road and road-side widths; no ratio applies to them.
        /// </summary>
        [DtdSerializeField]
        private float _leftTerrainBlendingWidth = 5f;
        [DtdSerializeField]
        private float _rightTerrainBlendingWidth = 5f;

        /// <summary>
        /// In radians, since RoadArc passes it to Mathf.Cos and Mathf.Sin.
        /// </summary>
        [DtdSerializeField]
        private float _rollAngle;
        [DtdSerializeField]
        private bool _isConnection;

        public float LeftRoadWidth
        {
            get { return _leftRoadWidth; }
            set
            {
                _leftRoadWidth = value;
                Invalidate();
            }
        }

        public float RightRoadWidth
        {
            get { return _rightRoadWidth; }
            set
            {
                _rightRoadWidth = value;
                Invalidate();
            }
        }

        public float RoadWidthRatio
        {
            get { return _roadWidthRatio; }
            set
            {
                _roadWidthRatio = value;
                Invalidate();
            }
        }

        public float LeftRoadSideWidth
        {
            get { return _leftRoadSideWidth; }
            set
            {
                _leftRoadSideWidth = value;
                Invalidate();
            }
        }

        public float RightRoadSideWidth
        {
            get { return _rightRoadSideWidth; }
            set
            {
                _rightRoadSideWidth = value;
                Invalidate();
            }
        }

        public float LeftRoadSideWidthRatio
        {
            get { return _leftRoadSideWidthRatio; }
            set
            {
                _leftRoadSideWidthRatio = value;
                Invalidate();
            }
        }

        public float RightRoadSideWidthRatio
        {
            get { return _rightRoadSideWidthRatio; }
            set
            {
                _rightRoadSideWidthRatio = value;
                Invalidate();
            }
        }

        public float LeftRoadAbsoluteWidth
        {
            get { return _leftRoadWidth * _roadWidthRatio; }
            // Setting an absolute width changes the shared ratio, so the right half is rescaled
            // too. With left 5 and right 5, setting 7.5 here gives ratio 1.5 and a right absolute
            // width of 7.5.
            set
            {
                _roadWidthRatio = value / _leftRoadWidth;
                Invalidate();
            }
        }

        public float RightRoadAbsoluteWidth
        {
            get { return _rightRoadWidth * _roadWidthRatio; }
            set
            {
                _roadWidthRatio = value / _rightRoadWidth;
                Invalidate();
            }
        }

        public float LeftRoadSideAbsoluteWidth
        {
            get { return _leftRoadSideWidth * _leftRoadSideWidthRatio; }
            // Road-side ratios are per side, so the right side is untouched: base 4 set to 6 gives
            // ratio 1.5.
            set
            {
                _leftRoadSideWidthRatio = value / _leftRoadSideWidth;
                Invalidate();
            }
        }

        public float RightRoadSideAbsoluteWidth
        {
            get { return _rightRoadSideWidth * _rightRoadSideWidthRatio; }
            set
            {
                _rightRoadSideWidthRatio = value / _rightRoadSideWidth;
                Invalidate();
            }
        }

        public float RollAngle
        {
            get { return _rollAngle; }
            set
            {
                _rollAngle = value;
                Invalidate();
            }
        }

        public float LeftTerrainBlendingWidth
        {
            get { return _leftTerrainBlendingWidth; }
            set
            {
                _leftTerrainBlendingWidth = value;
                Invalidate();
            }
        }

        public float RightTerrainBlendingWidth
        {
            get { return _rightTerrainBlendingWidth; }
            set
            {
                _rightTerrainBlendingWidth = value;
                Invalidate();
            }
        }

        public bool IsConnection {
            get { return _isConnection; }
            set { _isConnection = value; }
        }

        /// <summary>
        /// Visible if any arc has no parent or an enabled parent, and also when the node has no
        /// arcs. If every arc has a disabled parent, the node is hidden.
        /// </summary>
        [HideInInspector]
        public override bool Visible {
            get
            {
                for (int i = 0; i < Arcs.Count; i++)
                {
                    var arc = Arcs[i];
                    if (arc.Parent == null || arc.Parent.Enabled)
                    {
                        return true;
                    }
                }

                return Arcs.Count <= 0;
            }
        }

        /// <summary>
        /// Parent of FirstForwardArc, or null when there is no such arc or it has no parent.
        /// </summary>
        [HideInInspector]
        public IParentContainer ForwardParent
        {
            get
            {
                TArc firstForwardArc = FirstForwardArc;
                return firstForwardArc != null ? firstForwardArc.Parent : null; 
            }
        }

        [HideInInspector]
        public IParentContainer BackwardParent
        {
            get
            {
                var firstBackwardArc = FirstBackwardArc;
                return firstBackwardArc != null ? firstBackwardArc.Parent : null;
            }
        }

        /// <summary>
        /// Copies the road fields after the base data; _isConnection is left as it was.
        /// </summary>
        public override void CopyDataFrom(TNode node)
        {
            base.CopyDataFrom(node);
            _leftRoadWidth = node._leftRoadWidth;
            _rightRoadWidth = node._rightRoadWidth;
            _roadWidthRatio = node._roadWidthRatio;
            _leftRoadSideWidth = node._leftRoadSideWidth;
            _rightRoadSideWidth = node._rightRoadSideWidth;
            _leftRoadSideWidthRatio = node._leftRoadSideWidthRatio;
            _rightRoadSideWidthRatio = node._rightRoadSideWidthRatio;
            _leftTerrainBlendingWidth = node._leftTerrainBlendingWidth;
            _rightTerrainBlendingWidth = node._rightTerrainBlendingWidth;
            _rollAngle = node._rollAngle;
        }

        /// <summary>
        /// Prefers the parent of the first inward arc, then the first arc's parent. Gives null with
        /// no arcs, and also when the chosen arc has no parent.
        /// </summary>
        public IParentContainer GetFirstParent()
        {
            if (Arcs.Count == 0)
            {
                return null;
            }

            var inwardArc = GetFirstInwardArc();
            if (inwardArc != null)
            {
                return inwardArc.Parent;
            }

            return Arcs[0].Parent;
        }

        /// <summary>
        /// First arc parent that differs by reference from GetFirstParent. Gives null if every arc
        /// shares that parent.
        /// </summary>
        public IParentContainer GetSecondParent()
        {
            IParentContainer first = GetFirstParent();

            for (int i = 0; i < Arcs.Count; i++)
            {
                TArc arc = Arcs[i];
                if (arc.Parent != first)
                {
                    return arc.Parent;
                }
            }

            return null;
        }

        public TArc GetFirstArcInParent(IParentContainer parent)
        {
            for (int i = 0; i < Arcs.Count; i++)
            {
                TArc arc = Arcs[i];
                if (arc.Parent == parent)
                {
                    return arc;
                }
            }
            
            // default(TArc) is null, since TArc is a class type.
            return default(TArc);
        }

        /// <summary>
        /// Passing null gives the first arc that has a parent.
        /// </summary>
        public TArc GetFirstArcInOtherParent(IParentContainer parent)
        {
            for (int i = 0; i < Arcs.Count; i++)
            {
                TArc arc = Arcs[i];
                if (arc.Parent != parent)
                {
                    return arc;
                }
            }

            return default(TArc);
        }

        /// <summary>
        /// Parent of the first arc outside the given parent, or null if every arc is in it.
        /// </summary>
        public IParentContainer GetNextParent(IParentContainer parent)
        {
            TArc arc = GetFirstArcInOtherParent(parent);
            if (arc != null)
            {
                return arc.Parent;
            }

            return null;
        }
    }
}
